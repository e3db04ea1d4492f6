/*
 * Stand-in for the parts of Windows' kernel32 and user32 that RFLauncher calls, so the program can
 * run under Mono on Linux. RFLauncher.exe.config maps those DLL names here with <dllmap>.
 * Build: gcc -shared -fPIC -o libwinapi.so winapi.c -ldl
 *
 * - GetPrivateProfileString / WritePrivateProfileString: INI files read and written for real.
 * - MoveFileEx: a rename; a move at the next reboot cannot be scheduled and fails.
 * - OpenProcess / QueryFullProcessImageName / CloseHandle: a process's image path from /proc.
 * - ReleaseCapture / SendMessage: moving the window is the window manager's job; they do nothing.
 *
 * Loaded with LD_PRELOAD, it also stands in for the Windows file system's separator: the C library
 * file calls that Mono makes get each '\' of their paths as '/', and a file created with such a
 * path gets its missing folders made first (on Windows the program made them itself, but under
 * Mono Path.GetDirectoryName does not split at '\', so its Directory.CreateDirectory misses them).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <utime.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

/* A Windows path as a Linux one: path itself when it holds no '\', else a copy in buf with every '\' as '/'. */
static const char *fix(const char *path, char *buf)
{
    if (!path || !strchr(path, '\\') || strlen(path) >= PATH_MAX) return path;
    char *o = buf;
    for (const char *c = path; *c; c++) *o++ = *c == '\\' ? '/' : *c;
    *o = 0;
    return buf;
}


static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Reads the whole file as lines (without their line ends); returns the count, -1 if unreadable. */
static int read_lines(const char *path, char ***out)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    int n = 0, cap = 16;
    char **lines = malloc(cap * sizeof *lines);
    char *line = NULL;
    size_t len = 0;
    ssize_t got;
    while ((got = getline(&line, &len, f)) >= 0) {
        while (got > 0 && (line[got - 1] == '\n' || line[got - 1] == '\r')) line[--got] = 0;
        if (n == cap) lines = realloc(lines, (cap *= 2) * sizeof *lines);
        lines[n++] = strdup(line);
    }
    free(line);
    fclose(f);
    *out = lines;
    return n;
}

static void free_lines(char **lines, int n)
{
    for (int i = 0; i < n; i++) free(lines[i]);
    free(lines);
}

/* The section named by a "[name]" line, or NULL for any other line. */
static int section_is(const char *line, const char *section, int *is_header)
{
    char *copy = strdup(line), *t = trim(copy);
    size_t l = strlen(t);
    *is_header = l >= 2 && t[0] == '[' && t[l - 1] == ']';
    int match = 0;
    if (*is_header) {
        t[l - 1] = 0;
        match = strcasecmp(trim(t + 1), section) == 0;
    }
    free(copy);
    return match;
}

/* The value of "key=value" when the line's key is key (any case), else NULL; the caller frees it. */
static char *key_value(const char *line, const char *key)
{
    const char *eq = strchr(line, '=');
    if (!eq) return NULL;
    char *name = strndup(line, eq - line);
    char *value = strcasecmp(trim(name), key) == 0 ? strdup(eq + 1) : NULL;
    free(name);
    if (value) {
        char *t = trim(value);
        memmove(value, t, strlen(t) + 1);
    }
    return value;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char buf[PATH_MAX], **lines, *found = NULL;
    int n = read_lines(fix(file, buf), &lines), in = 0, header;
    for (int i = 0; i < n && !found; i++) {
        int match = section_is(lines[i], section, &header);
        if (header) in = match;
        else if (in) found = key_value(lines[i], key);
    }
    if (n >= 0) free_lines(lines, n);
    const char *v = found ? found : (def ? def : "");
    int len = 0;
    if (size > 0) {
        len = (int)strlen(v) < size - 1 ? (int)strlen(v) : size - 1;
        memcpy(ret, v, len);
        ret[len] = 0;
    }
    free(found);
    return len;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char buf[PATH_MAX], **lines;
    const char *path = fix(file, buf);
    int n = read_lines(path, &lines), in = 0, header, sec = -1, last = -1, at = -1;
    if (n < 0) { n = 0; lines = NULL; }
    for (int i = 0; i < n && at < 0; i++) {
        int match = section_is(lines[i], section, &header);
        if (header) { in = match; if (match) sec = last = i; continue; }
        if (!in) continue;
        char *v = key_value(lines[i], key);
        if (v) at = i;
        free(v);
        if (lines[i][0]) last = i;
    }
    FILE *f = fopen(path, "wb");
    if (!f) { free_lines(lines, n); return 0; }
    for (int i = 0; i < n; i++) {
        if (i == at) fprintf(f, "%s=%s\r\n", key, value);
        else fprintf(f, "%s\r\n", lines[i]);
        if (at < 0 && i == last) fprintf(f, "%s=%s\r\n", key, value);
    }
    if (sec < 0) fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, value);
    free_lines(lines, n);
    return fclose(f) == 0;
}

/* UTF-16 (what Mono hands over for CharSet.Unicode) to UTF-8 and back. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

static int utf16(const char *s, uint16_t *out, int cap)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 >= cap) return -1;
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (n + 1 >= cap) return -1;
            out[n++] = c;
        }
    }
    out[n] = 0;
    return n;
}

int MoveFileEx(const uint16_t *from, const uint16_t *to, unsigned flags)
{
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) return 0;
    char *a = utf8(from), *b = utf8(to), src[PATH_MAX], dst[PATH_MAX];
    struct stat st;
    const char *target = fix(b, dst);
    int ok = ((flags & MOVEFILE_REPLACE_EXISTING) || stat(target, &st) != 0) && rename(fix(a, src), target) == 0;
    free(a); free(b);
    return ok;
}

/* The handle is the process id itself. */
intptr_t OpenProcess(unsigned access, int inherit, int pid)
{
    return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM) ? pid : 0;
}

int CloseHandle(intptr_t h)
{
    return h != 0;
}

/* The process's program; for a program run by mono, the file that mono runs. */
int QueryFullProcessImageName(intptr_t h, int flags, uint16_t *name, int *size)
{
    char link[64], exe[4096], cwd[4096], path[8192];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)h);
    ssize_t l = readlink(link, exe, sizeof exe - 1);
    if (l < 0) return 0;
    exe[l] = 0;
    snprintf(path, sizeof path, "%s", exe);
    const char *base = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
    if (strncmp(base, "mono", 4) == 0) {
        char args[8192];
        snprintf(link, sizeof link, "/proc/%d/cmdline", (int)h);
        FILE *f = fopen(link, "rb");
        if (!f) return 0;
        size_t n = fread(args, 1, sizeof args - 1, f);
        fclose(f);
        args[n] = 0;
        /* skip argv[0] and mono's own options */
        const char *a = args + strlen(args) + 1;
        while (a < args + n && a[0] == '-') a += strlen(a) + 1;
        if (a < args + n) {
            snprintf(link, sizeof link, "/proc/%d/cwd", (int)h);
            l = readlink(link, cwd, sizeof cwd - 1);
            cwd[l < 0 ? 0 : l] = 0;
            if (a[0] == '/') snprintf(path, sizeof path, "%s", a);
            else snprintf(path, sizeof path, "%s/%s", cwd, a);
        }
    }
    int n = utf16(path, name, *size);
    if (n < 0) return 0;
    *size = n;
    return 1;
}

int ReleaseCapture(void)
{
    return 0;
}

intptr_t SendMessage(intptr_t hwnd, unsigned msg, int wparam, int lparam)
{
    return 0;
}

/* ---- the path separator, for LD_PRELOAD ---- */

/* Makes the folders above a path that fix() rewrote, as Windows code made them before. */
static void make_parents(const char *fixed, const char *buf)
{
    if (fixed != buf) return;
    char dir[PATH_MAX];
    strcpy(dir, buf);
    for (char *slash = strchr(dir + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(dir, 0777);
        *slash = '/';
    }
}

#define REAL(name) \
    static __typeof__(&name) real; \
    if (!real) real = (__typeof__(&name))dlsym(RTLD_NEXT, #name)

#define PATH_CALL(ret, name, params, ...) \
    ret name params \
    { \
        REAL(name); \
        char buf[PATH_MAX]; \
        path = fix(path, buf); \
        return real(__VA_ARGS__); \
    }

PATH_CALL(int, stat, (const char *path, struct stat *st), path, st)
PATH_CALL(int, lstat, (const char *path, struct stat *st), path, st)
PATH_CALL(int, access, (const char *path, int mode), path, mode)
PATH_CALL(int, chmod, (const char *path, mode_t mode), path, mode)
PATH_CALL(int, mkdir, (const char *path, mode_t mode), path, mode)
PATH_CALL(int, rmdir, (const char *path), path)
PATH_CALL(int, unlink, (const char *path), path)
PATH_CALL(int, remove, (const char *path), path)
PATH_CALL(int, chdir, (const char *path), path)
PATH_CALL(DIR *, opendir, (const char *path), path)
PATH_CALL(int, utime, (const char *path, const struct utimbuf *times), path, times)
PATH_CALL(int, utimes, (const char *path, const struct timeval times[2]), path, times)
PATH_CALL(char *, realpath, (const char *path, char *resolved), path, resolved)
PATH_CALL(ssize_t, readlink, (const char *path, char *out, size_t size), path, out, size)
PATH_CALL(int, statfs, (const char *path, struct statfs *st), path, st)
PATH_CALL(int, statvfs, (const char *path, struct statvfs *st), path, st)
PATH_CALL(FILE *, fopen, (const char *path, const char *mode), path, mode)

#define TWO_PATH_CALL(name) \
    int name(const char *from, const char *to) \
    { \
        REAL(name); \
        char a[PATH_MAX], b[PATH_MAX]; \
        const char *target = fix(to, b); \
        make_parents(target, b); \
        return real(fix(from, a), target); \
    }

TWO_PATH_CALL(rename)
TWO_PATH_CALL(link)
TWO_PATH_CALL(symlink)

int open(const char *path, int flags, ...)
{
    REAL(open);
    va_list ap;
    va_start(ap, flags);
    mode_t mode = (flags & O_CREAT) ? va_arg(ap, mode_t) : 0;
    va_end(ap);
    char buf[PATH_MAX];
    const char *p = fix(path, buf);
    if (flags & O_CREAT) make_parents(p, buf);
    return real(p, flags, mode);
}
