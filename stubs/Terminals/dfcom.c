/*
 * Stand-in for DFComDLL.dll, the link library of DFC (MasterIV) terminals (37 stdcall functions
 * imported by 010's DFCDLL under their decorated names _Name@bytes; the C names carry '$' and
 * fixnames turns it into '@' after linking). Each terminal is the folder
 * <TERMINALS_STATE_DIR>/<port>/ named by the port of Terminals.IPAdress (127.0.0.1:<port>); a
 * missing folder is a terminal that does not answer. The terminal's setup (record and list
 * descriptions, "record|list NAME field:type:len ...", "table NAME") is setup.txt in that folder,
 * or the built-in factory setup below (field types: 0 Char, 1 Integra, 2 Date, 3 Binary).
 * Loaded lists go to list-<name>.txt (fields tab-separated), access lists to entrance<n>.txt,
 * timeboy lists to timeboy<g>-<n>.txt, the clock offset, relays and confirmed records to
 * state.txt; records (bookings) are built from bookings.txt in the layout of record TE_AE4.
 */
#define _GNU_SOURCE
#include "common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static const char *factory_setup =
    "record TE_AE4 Cardcode:0:20 TETime:2:7 Kennung:0:2 TEParFG:0:2 Extended1:0:10\n"
    "record TE_ZK4 ZM:1:2 Cardcode:0:20 TETime:2:7 Kennung:0:2 TM:0:4\n"
    "list IDCards Cardcode:0:21 Description:0:31 Pin:0:9\n"
    "list InfoSelectList Cardcode:0:21 AccountInfo:0:41\n"
    "list FGSelectList EntryKey:0:5 EntryText:0:31\n";

#define CH 8
#define MAXD 16
#define MAXF 16
struct field { char name[20]; int type, len; };
struct desc { char name[20]; int nf; struct field f[MAXF]; };
struct pending { int used, num, group, lines, size; unsigned char *buf; };
static struct {
    char dir[512], err[256];
    int nrec, nlist, pending_record;
    struct desc rec[MAXD], list[MAXD];
    struct pending lists[MAXD], entrance[MAXD], timeboy[MAXD];
} ch[CH];

static int okch(int c) { return c >= 0 && c < CH; }

static int fail(int c, int *err, int no, const char *msg)
{
    if (okch(c)) snprintf(ch[c].err, sizeof ch[c].err, "%s", msg);
    if (err) err[0] = no;
    return 0;
}

static int alive(int c, int *err)
{
    if (!okch(c) || !ch[c].dir[0]) return fail(c, err, 2, "channel not open");
    if (!term_alive(ch[c].dir)) return fail(c, err, 3, "timeout: terminal does not answer");
    if (err) err[0] = 0;
    return 1;
}

/* Reads the record ("record") or list ("list") descriptions from the terminal's setup. */
static int load_desc(int c, const char *kind, struct desc *d)
{
    char p[600], line[1024];
    int n = 0;
    snprintf(p, sizeof p, "%s/setup.txt", ch[c].dir);
    FILE *f = fopen(p, "r");
    if (!f) f = fmemopen((void *)factory_setup, strlen(factory_setup), "r");
    while (f && n < MAXD && fgets(line, sizeof line, f)) {
        char *tok = strtok(line, " \t\r\n");
        if (!tok || strcmp(tok, kind) || !(tok = strtok(NULL, " \t\r\n"))) continue;
        memset(&d[n], 0, sizeof d[n]);
        snprintf(d[n].name, sizeof d[n].name, "%s", tok);
        while ((tok = strtok(NULL, " \t\r\n")) && d[n].nf < MAXF) {
            struct field *fl = &d[n].f[d[n].nf];
            char *a = strchr(tok, ':'), *b = a ? strchr(a + 1, ':') : NULL;
            if (!b) continue;
            *a = 0;
            snprintf(fl->name, sizeof fl->name, "%s", tok);
            fl->type = atoi(a + 1);
            fl->len = atoi(b + 1);
            d[n].nf++;
        }
        n++;
    }
    if (f) fclose(f);
    return n;
}

static int has_table(int c, const char *name)
{
    char p[600], line[256], want[256];
    snprintf(p, sizeof p, "%s/setup.txt", ch[c].dir);
    snprintf(want, sizeof want, "table %s", name);
    FILE *f = fopen(p, "r");
    int found = 0;
    while (f && !found && fgets(line, sizeof line, f)) found = !strncmp(line, want, strlen(want));
    if (f) fclose(f);
    return found;
}

static void put_name(unsigned char *out, const char *s)
{
    memset(out, 0, 20);
    memcpy(out, s, strlen(s) < 19 ? strlen(s) : 19);
}

static int keep(struct pending *p, int num, int group, int lines, int size, const unsigned char *buf)
{
    for (int i = 0; i < MAXD; i++)
        if (!p[i].used || (p[i].num == num && p[i].group == group)) {
            free(p[i].buf);
            p[i] = (struct pending){ 1, num, group, lines, size, malloc(size > 0 ? size : 1) };
            memcpy(p[i].buf, buf, size > 0 ? size : 0);
            return 1;
        }
    return 0;
}

static void drop(struct pending *p, int num)
{
    for (int i = 0; i < MAXD; i++)
        if (p[i].used && (num < 0 || p[i].num == num)) { free(p[i].buf); p[i] = (struct pending){ 0 }; }
}

/* Writes one received list into the terminal folder, one entry a line, fields tab-separated. */
static void store(int c, const char *file, struct pending *p, const struct desc *d)
{
    char path[700];
    snprintf(path, sizeof path, "%s/%s", ch[c].dir, file);
    FILE *f = fopen(path, "w");
    if (!f) return;
    int width = p->lines > 0 ? p->size / p->lines : p->size;
    for (int l = 0; l < p->lines && width > 0; l++) {
        const unsigned char *e = p->buf + l * width;
        int at = 0;
        for (int k = 0; d && k < d->nf && at < width; at += d->f[k++].len)
            fprintf(f, "%s%.*s", k ? "\t" : "", (int)strnlen((const char *)e + at, width - at < d->f[k].len ? width - at : d->f[k].len), e + at);
        for (int k = 0; !d && at < width; k++) {
            int len = (int)strnlen((const char *)e + at, width - at);
            if (len) fprintf(f, "%s%.*s", k ? "\t" : "", len, e + at);
            at += len + 1;
        }
        fputc('\n', f);
    }
    fclose(f);
}

EXPORT int _DFCComOpenIV$24(int c, int bus, int type, const unsigned char *com, int comValue, int timeOut)
{
    (void)bus; (void)timeOut;
    if (!okch(c)) return 0;
    ch[c].dir[0] = 0;
    ch[c].nrec = ch[c].nlist = 0;
    if (type != 3) return fail(c, NULL, 1, "only network links (IPSocket) are served");
    if (term_folder(ch[c].dir, sizeof ch[c].dir, com, comValue, ch[c].err, sizeof ch[c].err)) { ch[c].dir[0] = 0; return 0; }
    return 1;
}

EXPORT void _DFCComClose$4(int c)
{
    if (okch(c)) ch[c].dir[0] = 0;
}

EXPORT void _DFCGetErrorText$20(int c, int error, int language, unsigned char *text, int length)
{
    (void)language;
    if (length > 0) snprintf((char *)text, length, "%d: %s", error, okch(c) && ch[c].err[0] ? ch[c].err : "unknown error");
}

EXPORT int _DFCGetSeriennummer$16(int c, int bus, int *err, int *serial)
{
    (void)bus;
    if (!alive(c, err)) return 0;
    serial[0] = (int)kv_get(ch[c].dir, "serial", atol(strrchr(ch[c].dir, '/') + 1));
    return 1;
}

EXPORT int _DFCComGetTime$12(int c, int bus, unsigned char *dt)
{
    (void)bus;
    if (!alive(c, NULL)) return 0;
    time_t t = dev_now(ch[c].dir);
    struct tm *tm = localtime(&t);
    int y = tm->tm_year + 1900;
    unsigned char v[7] = { y / 100, y % 100, tm->tm_mon + 1, tm->tm_mday, tm->tm_hour, tm->tm_min, tm->tm_sec };
    memcpy(dt, v, 7);
    return 1;
}

EXPORT int _DFCComSetTime$12(int c, int bus, const unsigned char *dt)
{
    (void)bus;
    if (!alive(c, NULL)) return 0;
    struct tm tm = { .tm_year = dt[0] * 100 + dt[1] - 1900, .tm_mon = dt[2] - 1, .tm_mday = dt[3],
                     .tm_hour = dt[4], .tm_min = dt[5], .tm_sec = dt[6] };
    if (tm.tm_mon < 0 || tm.tm_mon > 11 || tm.tm_mday < 1 || tm.tm_mday > 31) return fail(c, NULL, 4, "bad time");
    dev_set(ch[c].dir, &tm);
    return 1;
}

EXPORT int _DFCCheckDevice$16(int c, int bus, int *err, int retry) { (void)bus; (void)retry; return alive(c, err); }

EXPORT int _DFCGetVersionFirmware$16(int c, int bus, unsigned char *version, int *err)
{
    (void)bus;
    if (!alive(c, err)) return 0;
    kv_gets(ch[c].dir, "firmware", (char *)version, 250, "DFC V 04.03");
    return 1;
}

EXPORT int _DFCGetInfo$28(int c, int bus, const char *name, const char *param, unsigned char *info, int *len, int *err)
{
    char key[300];
    (void)bus;
    if (!alive(c, err)) return 0;
    snprintf(key, sizeof key, "info.%s", name);
    kv_gets(ch[c].dir, key, (char *)info, 250, "");
    if (!info[0]) return fail(c, err, 5, "information not present in the terminal");
    (void)param;
    *len = (int)strlen((char *)info);
    return 1;
}

EXPORT int _DFCGetOptionFirmware$20(int c, int bus, int *mask, int *options, int *err)
{
    (void)bus;
    if (!alive(c, err)) return 0;
    *mask = (int)kv_get(ch[c].dir, "optionmask", 0);
    *options = (int)kv_get(ch[c].dir, "options", 0);
    return 1;
}

EXPORT int _DFCGetGlobVar$28(int c, int bus, const char *name, int type, unsigned char *value, int length, int *err)
{
    char key[300];
    (void)bus; (void)type; (void)length;
    if (!alive(c, err)) return 0;
    snprintf(key, sizeof key, "var.%s", name);
    kv_gets(ch[c].dir, key, (char *)value, 250, "");
    return value[0] ? 1 : fail(c, err, 5, "global variable not defined in the terminal");
}

static int relay(int c, int num, long closed, long seconds, int *err)
{
    char key[32];
    if (!alive(c, err)) return 0;
    snprintf(key, sizeof key, "relay%d", num);
    kv_set(ch[c].dir, key, closed ? (seconds > 0 ? (long)time(NULL) + seconds : -1) : 0);
    return 1;
}

EXPORT int _DFCCloseRelay$20(int c, int bus, int num, int seconds, int *err) { (void)bus; return relay(c, num, 1, seconds, err); }
EXPORT int _DFCOpenRelay$16(int c, int bus, int num, int *err) { (void)bus; return relay(c, num, 0, 0, err); }

EXPORT int _DFCGetRelayState$24(int c, int bus, int num, int *state, int *seconds, int *err)
{
    char key[32];
    (void)bus;
    if (!alive(c, err)) return 0;
    snprintf(key, sizeof key, "relay%d", num);
    long until = kv_get(ch[c].dir, key, 0);
    *state = until == -1 || until > (long)time(NULL);
    *seconds = until > (long)time(NULL) ? (int)(until - time(NULL)) : 0;
    return 1;
}

EXPORT int _DFCLoadDatensatzbeschreibung$12(int c, int bus, int *err)
{
    (void)bus;
    if (!alive(c, err)) return 0;
    ch[c].nrec = load_desc(c, "record", ch[c].rec);
    return 1;
}

EXPORT int _DFCDatBCnt$4(int c) { return okch(c) ? ch[c].nrec : 0; }

EXPORT int _DFCDatBDatensatz$16(int c, int num, unsigned char *name, int *fieldCount)
{
    if (!okch(c) || num < 0 || num >= ch[c].nrec) return 0;
    put_name(name, ch[c].rec[num].name);
    fieldCount[0] = ch[c].rec[num].nf;
    return 1;
}

EXPORT int _DFCDatBFeld$24(int c, int num, int field, unsigned char *name, int *type, int *length)
{
    if (!okch(c) || num < 0 || num >= ch[c].nrec || field < 0 || field >= ch[c].rec[num].nf) return 0;
    put_name(name, ch[c].rec[num].f[field].name);
    type[0] = ch[c].rec[num].f[field].type;
    length[0] = ch[c].rec[num].f[field].len;
    return 1;
}

/* One booking as a record: record number, then each field of record TE_AE4. */
EXPORT int _DFCReadRecord$20(int c, int bus, unsigned char *buf, int *length, int *err)
{
    struct booking b;
    (void)bus;
    if (!alive(c, err)) return -1;
    if (!ch[c].nrec) ch[c].nrec = load_desc(c, "record", ch[c].rec);
    long done = kv_get(ch[c].dir, "deleted", 0);
    if (!bk_get(ch[c].dir, (int)done, &b)) { ch[c].pending_record = 0; length[0] = 0; return 0; }
    int r = 0;
    while (r < ch[c].nrec && strcmp(ch[c].rec[r].name, "TE_AE4")) r++;
    if (r == ch[c].nrec) { fail(c, err, 6, "record description TE_AE4 missing"); return -1; }
    int at = 1, max = length[0];
    memset(buf, 0, max);
    buf[0] = (unsigned char)r;
    for (int k = 0; k < ch[c].rec[r].nf; k++) {
        const struct field *f = &ch[c].rec[r].f[k];
        const char *v = "";
        if (at + f->len > max) { fail(c, err, 7, "record longer than the buffer"); return -1; }
        if (f->type == 2) {
            int y = b.when.tm_year + 1900;
            unsigned char d[7] = { y / 100, y % 100, b.when.tm_mon + 1, b.when.tm_mday, b.when.tm_hour, b.when.tm_min, b.when.tm_sec };
            memcpy(buf + at, d, f->len < 7 ? f->len : 7);
        } else {
            if (!strcasecmp(f->name, "Cardcode")) v = b.card;
            else if (!strcasecmp(f->name, "Kennung")) v = b.kind;
            else if (!strcasecmp(f->name, "TEParFG")) v = b.fg;
            memcpy(buf + at, v, strlen(v) < (size_t)f->len ? strlen(v) : (size_t)f->len);
        }
        at += f->len;
    }
    length[0] = at;
    int repeated = ch[c].pending_record == done + 1;
    ch[c].pending_record = (int)done + 1;
    return repeated ? 4 : 3;
}

EXPORT int _DFCQuitRecord$12(int c, int bus, int *err)
{
    (void)bus;
    if (!alive(c, err)) return -1;
    if (!ch[c].pending_record) return 0;
    kv_set(ch[c].dir, "deleted", ch[c].pending_record);
    ch[c].pending_record = 0;
    return 3;
}

EXPORT int _DFCClrListenBuffer$4(int c)
{
    if (okch(c)) drop(ch[c].lists, -1);
    return 1;
}

EXPORT int _DFCMakeListe$24(int c, int num, int lines, int size, const unsigned char *buf, int memSizeNum)
{
    (void)memSizeNum;
    return okch(c) && keep(ch[c].lists, num, 0, lines, size, buf);
}

EXPORT int _DFCLoadListenbeschreibung$12(int c, int bus, int *err)
{
    (void)bus;
    if (!alive(c, err)) return 0;
    ch[c].nlist = load_desc(c, "list", ch[c].list);
    return 1;
}

EXPORT int _DFCLoadListen$12(int c, int bus, int *err)
{
    char file[64];
    (void)bus;
    if (!alive(c, err)) return 0;
    if (!ch[c].nlist) ch[c].nlist = load_desc(c, "list", ch[c].list);
    for (int i = 0; i < MAXD; i++) {
        struct pending *p = &ch[c].lists[i];
        if (!p->used) continue;
        const struct desc *d = p->num >= 0 && p->num < ch[c].nlist ? &ch[c].list[p->num] : NULL;
        if (d) snprintf(file, sizeof file, "list-%s.txt", d->name);
        else snprintf(file, sizeof file, "list-%d.txt", p->num);
        store(c, file, p, d);
    }
    drop(ch[c].lists, -1);
    return 1;
}

EXPORT int _DFCListBCnt$4(int c) { return okch(c) ? ch[c].nlist : 0; }

EXPORT int _DFCListBDatensatz$20(int c, int num, unsigned char *name, int *fieldCount, int *var)
{
    if (!okch(c) || num < 0 || num >= ch[c].nlist) return 0;
    put_name(name, ch[c].list[num].name);
    fieldCount[0] = ch[c].list[num].nf;
    var[0] = 0;
    return 1;
}

EXPORT int _DFCListBFeld$24(int c, int num, int field, unsigned char *name, int *type, int *length)
{
    if (!okch(c) || num < 0 || num >= ch[c].nlist || field < 0 || field >= ch[c].list[num].nf) return 0;
    put_name(name, ch[c].list[num].f[field].name);
    type[0] = ch[c].list[num].f[field].type;
    length[0] = ch[c].list[num].f[field].len;
    return 1;
}

EXPORT int _DFCMakeEntrance2List$24(int c, int num, int lines, int size, const unsigned char *buf, int *err)
{
    if (!okch(c) || !keep(ch[c].entrance, num, 0, lines, size, buf)) return fail(c, err, 8, "list buffer full");
    err[0] = 0;
    return 1;
}

EXPORT int _DFCLoadEntrance2List$16(int c, int bus, int num, int *err)
{
    char file[64];
    (void)bus;
    if (!alive(c, err)) return 0;
    for (int i = 0; i < MAXD; i++)
        if (ch[c].entrance[i].used && ch[c].entrance[i].num == num) {
            snprintf(file, sizeof file, "entrance%d.txt", num);
            store(c, file, &ch[c].entrance[i], NULL);
            drop(ch[c].entrance, num);
            return 1;
        }
    return fail(c, err, 9, "no list prepared");
}

EXPORT int _DFCClearEntrance2ListBuffer$8(int c, int num)
{
    if (okch(c)) drop(ch[c].entrance, num);
    return 1;
}

/* Online check of one card against the access lists the terminal holds. */
EXPORT int _DFCEntrance2Identification$32(int c, int bus, const char *tm, const char *id, const char *pin,
                                          unsigned char *status, int *statusLen, int *err)
{
    char p[600], line[1024];
    int found = 0;
    (void)bus; (void)tm; (void)pin;
    if (!alive(c, err)) return 0;
    for (int n = 0; n < 100 && !found; n++) {
        snprintf(p, sizeof p, "%s/entrance%d.txt", ch[c].dir, n);
        FILE *f = fopen(p, "r");
        while (f && !found && fgets(line, sizeof line, f)) found = !strncmp(line, id, strlen(id)) && (line[strlen(id)] == '\t' || line[strlen(id)] == '\n');
        if (f) fclose(f);
    }
    *statusLen = snprintf((char *)status, 250, "%d", found ? 20 : 21);
    return 1;
}

EXPORT int _DFCEntrance2OnlineAction$28(int c, int bus, const char *tm, int mask, int type, int duration, int *err)
{
    char key[64];
    (void)bus;
    if (!alive(c, err)) return 0;
    snprintf(key, sizeof key, "action.%s.mask%d.type", tm, mask);
    kv_set(ch[c].dir, key, type);
    (void)duration;
    return 1;
}

EXPORT int _DFCOpenTable$28(int c, int bus, const char *name, int options, int *handle, const char *reserved, int *err)
{
    (void)bus; (void)options; (void)reserved;
    *handle = -1;
    if (!alive(c, err)) return 0;
    if (!has_table(c, name)) return fail(c, err, 10, "table not present in the terminal");
    *handle = 1;
    return 1;
}

EXPORT int _DFCCloseTable$16(int c, int bus, int handle, int *err) { (void)bus; return handle >= 0 && alive(c, err); }

EXPORT int _DFCMakeTimeboyList$32(int c, int group, int num, int lines, int size, const unsigned char *buf, int flags, int *err)
{
    (void)flags;
    if (!okch(c) || !keep(ch[c].timeboy, num, group, lines, size, buf)) return fail(c, err, 8, "list buffer full");
    err[0] = 0;
    return 1;
}

EXPORT int _DFCLoadTimeboyList$24(int c, int bus, int group, int num, int reserve, int *err)
{
    char file[64];
    (void)bus; (void)reserve;
    if (!alive(c, err)) return 0;
    for (int i = 0; i < MAXD; i++) {
        struct pending *p = &ch[c].timeboy[i];
        if (p->used && p->num == num && p->group == group) {
            snprintf(file, sizeof file, "timeboy%d-%d.txt", group, num);
            store(c, file, p, NULL);
            free(p->buf);
            *p = (struct pending){ 0 };
            return 1;
        }
    }
    return fail(c, err, 9, "no list prepared");
}

EXPORT void _DFCClearTimeboyListBuffer$12(int c, int group, int num)
{
    if (!okch(c)) return;
    for (int i = 0; i < MAXD; i++)
        if (ch[c].timeboy[i].used && ch[c].timeboy[i].group == group && ch[c].timeboy[i].num == num) {
            free(ch[c].timeboy[i].buf);
            ch[c].timeboy[i] = (struct pending){ 0 };
        }
}
