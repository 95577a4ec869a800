/*
 * Stand-in for the Teletime communication server: watches the exchange folder(s) given on the
 * command line (Terminals.ConnectionPara of Teletime rows) and answers each <addr5><cmd><ss>.cmd
 * file with <addr5><cmd><ss>.atw, as 010's TTSDevice expects (code page 850 text; the responder
 * passes the bytes through unchanged). Each terminal is the subfolder <exchange>/<addr5>/; when
 * it is missing the terminal does not answer. Commands (Teletime/enums.cs): 1 GibStatus -> "1";
 * 2 SendeKarten -> card file replaced by the sent card lines (cards.txt), answer = their count;
 * 3 GibKarten -> "Anzahl=n" and the cards; 4 GibBuchungen -> "Anzahl=n" and the bookings not yet
 * given out, from bookings.txt ("PIN YYYYMMDDhhmm[ss] KIND [FG]"); 5 EntloescheBuchungen gives
 * them out again from the last deletion; 6 LoescheBuchungen deletes what was given out.
 * Usage: ttsresponder EXCHANGE_DIR [...]   (polls every 100 ms, stops on SIGTERM/SIGINT)
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "../common.h"

static volatile sig_atomic_t stop;
static void on_signal(int s) { (void)s; stop = 1; }

/* Writes booking number idx of bookings.txt as a Teletime booking line; 0 when there is none. */
static int booking(const char *tdir, long idx, char *out, size_t n)
{
    struct booking b;
    if (!bk_get(tdir, (int)idx, &b)) return 0;
    snprintf(out, n, "%s, %d.%d.%04d, %d:%02d:%02d, %s, %s, 001, 1, ", b.card, b.when.tm_mday, b.when.tm_mon + 1,
             b.when.tm_year + 1900, b.when.tm_hour, b.when.tm_min, b.when.tm_sec, b.kind, *b.fg ? b.fg : "0");
    return 1;
}

static void state_set(const char *tdir, long given, long deleted)
{
    kv_set(tdir, "given", given);
    kv_set(tdir, "deleted", deleted);
}

static void answer(const char *xdir, const char *name)
{
    char cmdp[1200], tdir[1200], tmp[1300], atw[1300], line[4096], buf[512];
    snprintf(cmdp, sizeof cmdp, "%s/%s", xdir, name);
    snprintf(tdir, sizeof tdir, "%s/%.5s", xdir, name);
    struct stat st;
    if (stat(tdir, &st) || !S_ISDIR(st.st_mode)) return;        /* terminal off: no answer */
    FILE *in = fopen(cmdp, "r");
    if (!in) return;
    snprintf(tmp, sizeof tmp, "%s/%.8s.tmp", xdir, name);
    snprintf(atw, sizeof atw, "%s/%.8s.atw", xdir, name);
    FILE *out = fopen(tmp, "w");
    if (!out) { fclose(in); return; }
    int cmd = name[5] - '0';
    long given = kv_get(tdir, "given", 0), deleted = kv_get(tdir, "deleted", 0);
    if (!fgets(line, sizeof line, in)) line[0] = 0;               /* "<command name>0" */
    if (cmd == 2) {
        char cp[1300];
        int count = 0;
        snprintf(cp, sizeof cp, "%s/cards.txt", tdir);
        FILE *cards = fopen(cp, "w");
        while (fgets(line, sizeof line, in)) {
            line[strcspn(line, "\r\n")] = 0;
            if (!*line || !strncmp(line, "Anzahl=", 7)) continue;   /* count header */
            if (cards) fprintf(cards, "%s\n", line);
            count++;
        }
        if (cards) fclose(cards);
        fprintf(out, "%d\n", count);
    } else if (cmd == 3) {
        char cp[1300];
        snprintf(cp, sizeof cp, "%s/cards.txt", tdir);
        FILE *cards = fopen(cp, "r");
        int count = 0;
        while (cards && fgets(line, sizeof line, cards)) count++;
        fprintf(out, "Anzahl=%d\n", count);
        if (cards) { rewind(cards); while (fgets(line, sizeof line, cards)) fputs(line, out); fclose(cards); }
    } else if (cmd == 4) {
        long n = 0;
        while (booking(tdir, given + n, buf, sizeof buf)) n++;
        fprintf(out, "Anzahl=%ld\n", n);
        for (long i = 0; i < n; i++) { booking(tdir, given + i, buf, sizeof buf); fprintf(out, "%s\n", buf); }
        state_set(tdir, given + n, deleted);
    } else if (cmd == 5) {
        state_set(tdir, deleted, deleted);
        fprintf(out, "1\n");
    } else if (cmd == 6) {
        state_set(tdir, given, given);
        fprintf(out, "1\n");
    } else fprintf(out, "%s\n", cmd == 1 ? "1" : "0");
    fclose(in);
    fclose(out);
    rename(tmp, atw);
    unlink(cmdp);
}

static int is_cmd(const char *n)
{
    for (int i = 0; i < 8; i++) if (!isdigit((unsigned char)n[i])) return 0;
    return !strcmp(n + 8, ".cmd");
}

int main(int argc, char **argv)
{
    if (argc < 2) { fprintf(stderr, "usage: ttsresponder EXCHANGE_DIR [...]\n"); return 2; }
    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    while (!stop) {
        for (int a = 1; a < argc; a++) {
            DIR *d = opendir(argv[a]);
            struct dirent *e;
            while (d && (e = readdir(d))) {
                char p[1200];
                struct stat st;
                struct timespec now;
                if (!is_cmd(e->d_name)) continue;
                snprintf(p, sizeof p, "%s/%s", argv[a], e->d_name);
                clock_gettime(CLOCK_REALTIME, &now);
                /* answer only once the TService has finished writing the command file */
                if (stat(p, &st) || (now.tv_sec - st.st_mtim.tv_sec) * 1000 + (now.tv_nsec - st.st_mtim.tv_nsec) / 1000000 < 150) continue;
                answer(argv[a], e->d_name);
            }
            if (d) closedir(d);
        }
        usleep(100000);
    }
    return 0;
}
