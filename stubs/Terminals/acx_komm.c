/*
 * Stand-in for ACX_KOMM.DLL, the link library of ACX door access terminals (9 cdecl functions
 * imported by 010's ACXDLL). Each terminal is the folder <TERMINALS_STATE_DIR>/<port>/ named by
 * the port of Terminals.IPAdress (127.0.0.1:<port>); a missing folder is a terminal that does not
 * answer. _SendeTele takes a telegram and _WarteAufTele returns the answer's command code:
 * requests are answered with the matching SCMD_SEND_* code, settings with SCMD_ACK (3), a
 * booking with 15 until SCMD_ACK confirms it, "no booking" with SCMD_NUM_NA (39), no answer
 * with 0. Cards (SCMD_SEND_KARTE) go to cards.txt, other settings to base.txt, the clock offset
 * and the confirmed-bookings count to state.txt; bookings come from bookings.txt.
 */
#include "common.h"
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { ACK = 3, REQ_BUCH = 5, SEND_BUCH = 15, NAK = 36, NUM_NA = 39, SEND_KARTE = 53, REQ_ANZ_BUCH = 10,
       REQ_ANZ_KARTEN = 46, SEND_ANZ_KARTEN = 48, REQ_KARTE = 51, REQ_TIME = 63, SEND_TIME = 65,
       REQ_VERSION = 75, CLEAR_SW = 90, SEND_SW = 92 };

/* request -> the setting it reads back (and the answer code), and settings kept one per number */
static const int req_map[][2] = { {17, 18}, {20, 23}, {24, 27}, {54, 57}, {58, 60}, {66, 68}, {71, 72}, {96, 95} };
static const int per_item[] = { 23, 60, 72, 92 };

#define LINKS 8
static struct { char dir[512]; int code; char reply[1024]; int booking; } link[LINKS + 1];
static char lasterr[512];

static int fail(const char *msg)
{
    snprintf(lasterr, sizeof lasterr, "%s", msg);
    return -1;
}

EXPORT int _OpenKommNet(int ipPort, const unsigned char *ipAdress, int log)
{
    (void)log;
    for (int h = 1; h <= LINKS; h++)
        if (!link[h].dir[0]) {
            if (term_folder(link[h].dir, sizeof link[h].dir, ipAdress, ipPort, lasterr, sizeof lasterr)) {
                link[h].dir[0] = 0;
                return -1;
            }
            link[h].code = 0;
            return h;
        }
    return fail("no free link");
}

EXPORT int _OpenKommSer(int comPort, int baud, int rts, int log)
{
    (void)comPort; (void)baud; (void)rts; (void)log;
    return fail("only network links are served");
}

EXPORT int64_t _GetLastErrorMessageDotNet(unsigned char *buf)
{
    size_t l = strlen(lasterr);
    memcpy(buf, lasterr, l + 1);
    return (int64_t)l;
}

EXPORT void _SetParameter(int handle, int timeoutMilliSec) { (void)handle; (void)timeoutMilliSec; }
EXPORT void _SetPing(int pingType) { (void)pingType; }
EXPORT int _SetLogDirectory(const unsigned char *dirName) { (void)dirName; return 0; }

EXPORT int _CloseKommunikation(int handle)
{
    if (handle < 1 || handle > LINKS || !link[handle].dir[0]) return fail("link not open");
    link[handle].dir[0] = 0;
    return 0;
}

static void tok(const char *s, int n, char *out, size_t on)
{
    while (n-- > 0) { s += strcspn(s, " "); s += strspn(s, " "); }
    snprintf(out, on, "%.*s", (int)strcspn(s, " "), s);
}

/* Works out the answer to one telegram; returns the answer code, 0 for none. */
static int answer(int h, int cmd, const char *in, char *out, size_t n)
{
    const char *dir = link[h].dir;
    char key[64], name[128];
    long done = kv_get(dir, "deleted", 0);
    int was_booking = link[h].booking;
    time_t t;
    struct tm tm;
    link[h].booking = 0;
    out[0] = 0;
    switch (cmd) {
    case ACK:
        if (was_booking) kv_set(dir, "deleted", done + 1);
        return 0;
    case NAK:
        return 0;
    case REQ_BUCH: {
        struct booking b;
        char when[24];
        if (!bk_get(dir, (int)done, &b)) return NUM_NA;
        char card[1024];
        if (lines_find(dir, "cards.txt", b.card, card, sizeof card)) tok(card, 0, name, sizeof name);
        else snprintf(name, sizeof name, "%s", b.card);
        strftime(when, sizeof when, "%Y.%m.%d.%H.%M.%S", &b.when);
        snprintf(out, n, "%s %s %s %s", when, b.card, name, b.kind);
        link[h].booking = 1;
        return SEND_BUCH;
    }
    case REQ_ANZ_BUCH: snprintf(out, n, "%ld", bk_count(dir) > done ? bk_count(dir) - done : 0); return 12;
    case REQ_ANZ_KARTEN: snprintf(out, n, "%d", lines_count(dir, "cards.txt")); return SEND_ANZ_KARTEN;
    case REQ_KARTE: return lines_find(dir, "cards.txt", in, out, n) ? SEND_KARTE : NUM_NA;
    case REQ_VERSION: kv_gets(dir, "firmware", out, n, "ACX V 2.05"); return 77;
    case REQ_TIME: t = dev_now(dir); strftime(out, n, "%Y.%m.%d.%H.%M.%S", localtime(&t)); return SEND_TIME;
    case SEND_TIME:
        memset(&tm, 0, sizeof tm);
        if (sscanf(in, "%d.%d.%d.%d.%d.%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) != 6) return NAK;
        tm.tm_year -= 1900; tm.tm_mon -= 1;
        dev_set(dir, &tm);
        return ACK;
    case SEND_KARTE:
        tok(in, 1, key, sizeof key);
        if (!*key) return NAK;
        lines_put(dir, "cards.txt", key, in);
        return ACK;
    case SEND_ANZ_KARTEN:                 /* also SCMD_CLEAR_KARTEN: an empty count clears */
        if (!*in || !strcmp(in, "0")) file_clear(dir, "cards.txt");
        return ACK;
    case CLEAR_SW:
        lines_drop(dir, "base.txt", "92:");
        return ACK;
    }
    for (size_t i = 0; i < sizeof req_map / sizeof req_map[0]; i++)
        if (req_map[i][0] == cmd) {
            snprintf(key, sizeof key, "%d", req_map[i][1]);
            if (*in) snprintf(key + strlen(key), sizeof key - strlen(key), ":%s", in);
            return lines_find(dir, "base.txt", key, out, n) && *out ? req_map[i][1] : NUM_NA;
        }
    int setting = cmd == 99 || cmd == 101 || cmd == SEND_SW;
    for (size_t i = 0; i < sizeof req_map / sizeof req_map[0]; i++) setting |= req_map[i][1] == cmd;
    if (!setting) return NAK;
    snprintf(key, sizeof key, "%d", cmd);
    for (size_t j = 0; j < sizeof per_item / sizeof per_item[0]; j++)
        if (per_item[j] == cmd) { tok(in, 0, name, sizeof name); snprintf(key + strlen(key), sizeof key - strlen(key), ":%s", name); }
    lines_put(dir, "base.txt", key, in);
    return ACK;
}

EXPORT int _SendeTele(int handle, int targetAdress, int senderAdress, int command, unsigned char *buffer, int blockIdent)
{
    char in[1024];
    (void)targetAdress; (void)senderAdress; (void)blockIdent;
    if (handle < 1 || handle > LINKS || !link[handle].dir[0]) return fail("link not open");
    if (!term_alive(link[handle].dir)) { link[handle].code = 0; return fail("send failed: terminal does not answer"); }
    snprintf(in, sizeof in, "%s", (const char *)buffer);
    link[handle].code = answer(handle, command, in, link[handle].reply, sizeof link[handle].reply);
    return 0;
}

EXPORT int _WarteAufTele(int handle, int *encodeAdress, int senderAdress, unsigned char *buffer, int maxAttempts)
{
    (void)encodeAdress; (void)senderAdress; (void)maxAttempts;
    int code = handle >= 1 && handle <= LINKS && link[handle].dir[0] ? link[handle].code : 0;
    if (!code) { fail("no answer telegram"); return 0; }
    link[handle].code = 0;
    snprintf((char *)buffer, 1024, "%s", link[handle].reply);
    return code;
}
