/*
 * Stand-in support shared by the ITX, ACX and DFC terminal stand-ins: terminal folder lookup,
 * state keys (state.txt), keyed data files (cards.txt, base.txt, lists) and the bookings file
 * (bookings.txt: one booking a line, "CARD YYYYMMDDhhmm[ss] KIND [FG]", # starts a comment).
 */
#include "common.h"
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static void path(char *p, size_t n, const char *dir, const char *file) { snprintf(p, n, "%s/%s", dir, file); }

int term_folder(char *dir, size_t n, const unsigned char *host, int port, char *err, size_t errn)
{
    const char *root = getenv("TERMINALS_STATE_DIR");
    if (!root || !*root) root = "/tmp/terminals";
    /* Only the loopback prefix of the zero-terminated host is looked at. */
    if (!host || (strncmp((const char *)host, "127.", 4) && strncmp((const char *)host, "localhost", 9))) {
        snprintf(err, errn, "only loopback terminals are reachable (127.0.0.1:<port>)");
        return -1;
    }
    snprintf(dir, n, "%s/%d", root, port);
    if (!term_alive(dir)) {
        snprintf(err, errn, "no answer from terminal 127.0.0.1:%d (folder %s missing)", port, dir);
        return -1;
    }
    return 0;
}

int term_alive(const char *dir)
{
    struct stat st;
    return dir && *dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

void kv_gets(const char *dir, const char *key, char *out, size_t n, const char *deflt)
{
    char p[600], line[512];
    size_t kl = strlen(key);
    snprintf(out, n, "%s", deflt);
    path(p, sizeof p, dir, "state.txt");
    FILE *f = fopen(p, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, kl) && line[kl] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, n, "%s", line + kl + 1);
        }
    fclose(f);
}

long kv_get(const char *dir, const char *key, long deflt)
{
    char v[64];
    kv_gets(dir, key, v, sizeof v, "");
    return *v ? atol(v) : deflt;
}

void kv_set(const char *dir, const char *key, long value)
{
    char v[32];
    snprintf(v, sizeof v, "%ld", value);
    char p[600], tmp[610], line[512];
    size_t kl = strlen(key);
    path(p, sizeof p, dir, "state.txt");
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *in = fopen(p, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    while (in && fgets(line, sizeof line, in))
        if (strncmp(line, key, kl) || line[kl] != '=') fputs(line, out);
    fprintf(out, "%s=%s\n", key, v);
    if (in) fclose(in);
    fclose(out);
    rename(tmp, p);
}

static int parse_booking(char *line, struct booking *b)
{
    char when[32] = "";
    memset(b, 0, sizeof *b);
    line[strcspn(line, "#\r\n")] = 0;
    if (sscanf(line, "%63s %31s %15s %15s", b->card, when, b->kind, b->fg) < 3) return 0;
    size_t l = strlen(when);
    if (l != 12 && l != 14) return 0;
    for (size_t i = 0; i < l; i++) if (!isdigit((unsigned char)when[i])) return 0;
    sscanf(when, "%4d%2d%2d%2d%2d%2d", &b->when.tm_year, &b->when.tm_mon, &b->when.tm_mday,
           &b->when.tm_hour, &b->when.tm_min, &b->when.tm_sec);
    b->when.tm_year -= 1900;
    b->when.tm_mon -= 1;
    b->when.tm_isdst = -1;
    b->seconds = l == 14;
    return 1;
}

static int bk_scan(const char *dir, int idx, struct booking *b)
{
    char p[600], line[512];
    struct booking tmp;
    int n = 0;
    path(p, sizeof p, dir, "bookings.txt");
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (parse_booking(line, b ? b : &tmp) && n++ == idx && idx >= 0) { fclose(f); return 1; }
    fclose(f);
    return idx < 0 ? n : 0;
}

int bk_count(const char *dir) { return bk_scan(dir, -1, NULL); }
int bk_get(const char *dir, int idx, struct booking *b) { return bk_scan(dir, idx, b); }

static int key_match(const char *line, const char *key)
{
    size_t kl = strlen(key);
    return !strncmp(line, key, kl) && line[kl] == '\t';
}

void lines_put(const char *dir, const char *file, const char *key, const char *data)
{
    char p[600], tmp[610], line[4096];
    path(p, sizeof p, dir, file);
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *in = fopen(p, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    int done = 0;
    while (in && fgets(line, sizeof line, in)) {
        if (key_match(line, key)) {
            if (!done) fprintf(out, "%s\t%s\n", key, data);
            done = 1;
        } else fputs(line, out);
    }
    if (!done) fprintf(out, "%s\t%s\n", key, data);
    if (in) fclose(in);
    fclose(out);
    rename(tmp, p);
}

const char *lines_find(const char *dir, const char *file, const char *key, char *out, size_t n)
{
    char p[600], line[4096];
    const char *r = NULL;
    path(p, sizeof p, dir, file);
    FILE *f = fopen(p, "r");
    while (f && !r && fgets(line, sizeof line, f))
        if (key_match(line, key)) {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, n, "%s", line + strlen(key) + 1);
            r = out;
        }
    if (f) fclose(f);
    return r;
}

void lines_drop(const char *dir, const char *file, const char *prefix)
{
    char p[600], tmp[610], line[4096];
    path(p, sizeof p, dir, file);
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *in = fopen(p, "r"), *out = in ? fopen(tmp, "w") : NULL;
    while (out && fgets(line, sizeof line, in))
        if (strncmp(line, prefix, strlen(prefix))) fputs(line, out);
    if (in) fclose(in);
    if (out) { fclose(out); rename(tmp, p); }
}

int lines_count(const char *dir, const char *file)
{
    char p[600], line[4096];
    int n = 0;
    path(p, sizeof p, dir, file);
    FILE *f = fopen(p, "r");
    while (f && fgets(line, sizeof line, f)) n++;
    if (f) fclose(f);
    return n;
}

void file_clear(const char *dir, const char *file)
{
    char p[600];
    path(p, sizeof p, dir, file);
    remove(p);
}

time_t dev_now(const char *dir) { return time(NULL) + kv_get(dir, "timeoffset", 0); }

void dev_set(const char *dir, struct tm *t)
{
    t->tm_isdst = -1;
    kv_set(dir, "timeoffset", (long)(mktime(t) - time(NULL)));
}
