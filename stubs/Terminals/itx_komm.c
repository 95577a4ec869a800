/*
 * Stand-in for ITX_KOMM.DLL, the link library of ITX time-recording terminals (8 cdecl functions
 * imported by 010's ITXDLL). Each terminal is the folder <TERMINALS_STATE_DIR>/<port>/ named by
 * the port of Terminals.IPAdress (127.0.0.1:<port>); a missing folder is a terminal that does not
 * answer. Cards (CMD_SALDO_ID) go to cards.txt, base telegrams (CMD_STATE) to base.txt, the clock
 * offset (CMD_TIME) and read/delete pointers to state.txt; bookings come from bookings.txt.
 * Return codes as ITXDevice reads them: 0 done, 1 no more bookings, -1 error (text via
 * _GetLastErrorMessageDotNet).
 */
#include "common.h"
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { CMD_SYNC = 0, CMD_TIME = 16, CMD_RESET = 17, CMD_SALDO_ID = 32, CMD_VREC = 48, CMD_STATE = 64,
       CMD_VREC_COUNT = 80, CMD_VREC_DELETE = 96, CMD_VREC_UNDELETE = 112, CMD_GETINFO = 176 };

static char dir[512];
static char lasterr[512];

static int fail(const char *msg)
{
    snprintf(lasterr, sizeof lasterr, "%s", msg);
    return -1;
}

EXPORT int _OpenKomm(const unsigned char *para, int typ, int log)
{
    int port = 0;
    (void)log;
    dir[0] = 0;
    if (typ != 4) return fail("only socket links (IPSocket) are served");
    /* para is "port:host", zero-terminated */
    while (*para >= '0' && *para <= '9') port = port * 10 + (*para++ - '0');
    if (*para++ != ':' || term_folder(dir, sizeof dir, para, port, lasterr, sizeof lasterr)) { dir[0] = 0; return -1; }
    lasterr[0] = 0;
    return 1;
}

EXPORT int64_t _GetLastErrorMessageDotNet(unsigned char *buf)
{
    size_t l = strlen(lasterr);
    memcpy(buf, lasterr, l + 1);
    return (int64_t)l;
}

EXPORT void _SetParameter(int handle, int timeoutMilliSec) { (void)handle; (void)timeoutMilliSec; }
EXPORT void _SetPing(int pingType) { (void)pingType; }
EXPORT int _SetTeleBlockSize(int blockSize) { return blockSize > 0 ? 0 : -1; }
EXPORT int _SetLogDirectory(const unsigned char *dirName) { (void)dirName; return 0; }

EXPORT int _CloseKommunikation(int handle)
{
    if (handle != 1 || !dir[0]) return fail("link not open");
    dir[0] = 0;
    return 0;
}

/* One booking in the layout ITXDatagrammer.ParseTE reads: card (22), yyyyMMddHHmm, kind, 9, FG (2). */
static void booking_tele(const struct booking *b, char *out, size_t n)
{
    char when[16];
    strftime(when, sizeof when, "%Y%m%d%H%M", &b->when);
    snprintf(out, n, "%-22.22s%s%c%-9s%-2.2s", b->card, when, b->kind[0], "", b->fg);
}

static void getinfo(char letter, char *out, size_t n)
{
    char v[128];
    time_t t;
    switch (letter) {
    case 'V': kv_gets(dir, "firmware", out, n, "ITX V 4.0.7.12"); break;
    case 'S': kv_gets(dir, "serial", v, sizeof v, ""); if (*v) snprintf(out, n, "%s", v); else snprintf(out, n, "10.%s", strrchr(dir, '/') + 1); break;
    case 'K': snprintf(out, n, "%d", lines_count(dir, "cards.txt")); break;
    case 'T': t = dev_now(dir); strftime(out, n, "%Y%m%d%H%M%S", localtime(&t)); break;
    case 'U': kv_gets(dir, "controller", out, n, "ITX"); break;
    default: out[0] = 0;
    }
}

EXPORT int _SendeOrder(int handle, int adresse485, int command, unsigned char *buffer, int maxAttempts)
{
    char in[1024], key[32];
    struct tm t;
    (void)adresse485; (void)maxAttempts;
    if (handle != 1 || !dir[0]) return fail("link not open");
    if (!term_alive(dir)) return fail("timeout: terminal does not answer");
    snprintf(in, sizeof in, "%s", (const char *)buffer);
    char *out = (char *)buffer;
    long pos = kv_get(dir, "pos", 0), del = kv_get(dir, "deleted", 0);
    switch (command) {
    case CMD_SYNC: case CMD_VREC_UNDELETE: case CMD_VREC_DELETE:
        if (command == CMD_VREC_UNDELETE) kv_set(dir, "pos", del);
        if (command == CMD_VREC_DELETE) kv_set(dir, "deleted", pos);
        out[0] = 0;
        return 0;
    case CMD_RESET:
        file_clear(dir, "cards.txt");
        file_clear(dir, "base.txt");
        return 0;                                   /* echo: buffer keeps the sent text */
    case CMD_TIME:
        memset(&t, 0, sizeof t);
        if (sscanf(in, "%4d%2d%2d%2d%2d%2d", &t.tm_year, &t.tm_mon, &t.tm_mday, &t.tm_hour, &t.tm_min, &t.tm_sec) != 6)
            return fail("bad time telegram");
        t.tm_year -= 1900; t.tm_mon -= 1;
        dev_set(dir, &t);
        return 0;
    case CMD_SALDO_ID:
        snprintf(key, sizeof key, "%.22s", in);
        for (char *e = key + strlen(key); e > key && e[-1] == ' ';) *--e = 0;
        if (!*key) return fail("card telegram without card");
        lines_put(dir, "cards.txt", key, in);
        return 0;
    case CMD_STATE:
        lines_put(dir, "base.txt", in, "");
        return 0;
    case CMD_VREC: {
        struct booking b;
        if (pos < del) pos = del;
        if (!bk_get(dir, (int)pos, &b)) { out[0] = 0; return 1; }
        booking_tele(&b, out, 1024);
        kv_set(dir, "pos", pos + 1);
        return 0;
    }
    case CMD_VREC_COUNT:
        snprintf(out, 1024, "%ld", bk_count(dir) > del ? bk_count(dir) - del : 0);
        return 0;
    case CMD_GETINFO:
        getinfo(in[0], out, 1024);
        return 0;
    }
    return fail("unknown command");
}
