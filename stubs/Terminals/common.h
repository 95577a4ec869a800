/*
 * Stand-in support shared by the three terminal libraries (ITX, ACX, DFC terminals). Not a device
 * itself: it maps the address the TService passes (127.0.0.1 and a port) to the terminal's folder
 * <TERMINALS_STATE_DIR>/<port>/ (default /tmp/terminals), keeps what was sent there in plain files
 * and reads the user's bookings from bookings.txt in that folder.
 */
#ifndef TERMINALS_COMMON_H
#define TERMINALS_COMMON_H
#include <stddef.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

struct booking {
    char card[64];
    struct tm when;   /* local time */
    int seconds;      /* 1 when the line carried seconds */
    char kind[16];
    char fg[16];
};

/* Opens the folder of the terminal at host:port; 0 on success, else -1 and err is set. */
int term_folder(char *dir, size_t n, const unsigned char *host, int port, char *err, size_t errn);
int term_alive(const char *dir);
long kv_get(const char *dir, const char *key, long deflt);
void kv_gets(const char *dir, const char *key, char *out, size_t n, const char *deflt);
void kv_set(const char *dir, const char *key, long value);
int bk_count(const char *dir);
int bk_get(const char *dir, int idx, struct booking *b);
/* Lines of a file stored as "key\tdata"; put replaces the line with the same key. */
void lines_put(const char *dir, const char *file, const char *key, const char *data);
const char *lines_find(const char *dir, const char *file, const char *key, char *out, size_t n);
void lines_drop(const char *dir, const char *file, const char *prefix);
int lines_count(const char *dir, const char *file);
void file_clear(const char *dir, const char *file);
/* Device clock: server time plus the offset kept from the last time set. */
time_t dev_now(const char *dir);
void dev_set(const char *dir, struct tm *t);
#endif
