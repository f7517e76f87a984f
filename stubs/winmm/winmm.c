/* Stand-in for the Windows sound API (winmm.dll, mciSendString) on Linux: it plays nothing,
 * but opens aliases for files that exist, keeps their volume, and records every "play" as
 * "path|volume" so the host can show which sounds were played (winmm_take_played). */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

#define ERR_INVALID_DEVICE_NAME 263
#define ERR_FILE_NOT_FOUND 275
#define ERR_UNRECOGNIZED_COMMAND 261

typedef struct { char *alias, *file; int volume; } Alias;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Alias *aliases; static int nalias, capalias;
static char *played; static size_t nplayed, capplayed; /* "path|volume\n" lines */

/* UTF-16 -> UTF-8 (malloc'd). */
static char *to_utf8(const char16_t *s) {
    size_t n = 0; while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* Next word (or "quoted text") of *s into a malloc'd string; NULL at the end. */
static char *word(const char **s) {
    const char *p = *s, *b;
    while (*p == ' ' || *p == '\t') p++;
    if (!*p) { *s = p; return NULL; }
    if (*p == '"') { b = ++p; while (*p && *p != '"') p++; }
    else { b = p; while (*p && *p != ' ' && *p != '\t') p++; }
    char *w = strndup(b, (size_t)(p - b));
    if (*p == '"') p++;
    *s = p;
    return w;
}

static Alias *find(const char *a) {
    for (int i = 0; i < nalias; i++) if (a && strcasecmp(aliases[i].alias, a) == 0) return &aliases[i];
    return NULL;
}

static int run(const char *cmd) {
    const char *p = cmd;
    char *w[8] = {0}; int n = 0, rc = 0;
    while (n < 8 && (w[n] = word(&p)) != NULL) n++;
    if (n == 0) rc = ERR_UNRECOGNIZED_COMMAND;
    else if (strcasecmp(w[0], "open") == 0) {
        /* open "<file>" type mpegvideo alias <a> */
        const char *file = n > 1 ? w[1] : NULL, *al = NULL;
        for (int i = 2; i + 1 < n; i++) if (strcasecmp(w[i], "alias") == 0) al = w[i + 1];
        FILE *f = file ? fopen(file, "rb") : NULL;
        if (!f) rc = ERR_FILE_NOT_FOUND;
        else {
            fclose(f);
            if (!al) al = file;
            Alias *a = find(al);
            if (!a) {
                if (nalias == capalias) aliases = realloc(aliases, sizeof(Alias) * (capalias = capalias ? capalias * 2 : 16));
                a = &aliases[nalias++];
                a->alias = strdup(al);
            } else free(a->file);
            a->file = strdup(file);
            a->volume = 1000;
        }
    } else if (strcasecmp(w[0], "setaudio") == 0) {
        /* setaudio <a> volume to <n> */
        Alias *a = find(n > 1 ? w[1] : NULL);
        if (!a) rc = ERR_INVALID_DEVICE_NAME;
        else if (n > 4 && strcasecmp(w[2], "volume") == 0) a->volume = atoi(w[4]);
    } else if (strcasecmp(w[0], "play") == 0) {
        Alias *a = find(n > 1 ? w[1] : NULL);
        if (!a) rc = ERR_INVALID_DEVICE_NAME;
        else {
            size_t need = strlen(a->file) + 16;
            if (nplayed + need > capplayed) played = realloc(played, capplayed = (nplayed + need) * 2);
            nplayed += (size_t)sprintf(played + nplayed, "%s|%d\n", a->file, a->volume);
        }
    }
    for (int i = 0; i < n; i++) free(w[i]);
    return rc;
}

int mciSendString(const char16_t *command, char16_t *ret, int retLen, void *hwnd) {
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    if (!command) return ERR_UNRECOGNIZED_COMMAND;
    char *cmd = to_utf8(command);
    pthread_mutex_lock(&lock);
    int rc = run(cmd);
    pthread_mutex_unlock(&lock);
    free(cmd);
    return rc;
}

/* Moves the recorded plays ("path|volume\n" lines, UTF-8) into buf: as many whole lines as fit;
 * those are removed from the record. Returns the bytes written (with buf NULL: the bytes pending). */
int winmm_take_played(char *buf, int len) {
    pthread_mutex_lock(&lock);
    size_t n = 0;
    if (!buf) n = nplayed;
    else {
        while (n < nplayed) {
            char *nl = memchr(played + n, '\n', nplayed - n);
            size_t end = (size_t)(nl - played) + 1;
            if (end > (size_t)(len > 0 ? len : 0)) break;
            n = end;
        }
        if (n > 0) {
            memcpy(buf, played, n);
            memmove(played, played + n, nplayed - n);
            nplayed -= n;
        }
    }
    pthread_mutex_unlock(&lock);
    return (int)n;
}
