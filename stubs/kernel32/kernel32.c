/*
 * Stand-in for kernel32's GetPrivateProfileString / WritePrivateProfileString
 * (the two profile functions IniFile.cs P/Invokes as "kernel32"), built as
 * libkernel32.so so that Mono on Linux finds it beside CoveredTrader.exe.
 *
 * As on Windows: [section] and key=value lines, section and key names compared
 * without case (ASCII), key and value trimmed of blanks, one pair of enclosing
 * quotes dropped from a value read, the default (trailing blanks dropped) when
 * the file, section or key is missing, at most size-1 bytes copied and the
 * count returned; a write replaces the key's value in place, adds a missing key
 * at the end of its section and a missing section at the end of the file,
 * creates a missing file, and keeps every other line as it was. New lines end
 * in CRLF. '\' in the file name is a path separator.
 * Strings are what Mono passes for IniFile's CharSet.Ansi declarations on
 * Linux: UTF-8, so a value is cut only at a character boundary.
 * Only the forms IniFile calls are here: a NULL section, key or value (the
 * Windows list and delete forms) returns the default / FALSE.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static pthread_mutex_t profile_lock = PTHREAD_MUTEX_INITIALIZER;

/* '\' -> '/': the file name as Windows reads it */
static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\') *c = '/';
    return p;
}

/* whole file, NUL-terminated; NULL if it cannot be read */
static char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    size_t cap = 0, n = 0, r;
    if (!f) return NULL;
    do {
        if (cap - n < 4096) buf = realloc(buf, cap = cap * 2 + 4096);
        r = fread(buf + n, 1, cap - n - 1, f);
        n += r;
    } while (r > 0);
    fclose(f);
    buf[n] = '\0';
    *len = n;
    return buf;
}

/* trimmed [*b, *e) of blanks */
static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b)) (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same_name(const char *b, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - b) == n && strncasecmp(b, name, n) == 0;
}

/* one line [b, e) without its line end: header name or key/value, trimmed */
static int parse_section(const char *b, const char *e, const char **nb, const char **ne)
{
    trim(&b, &e);
    if (b == e || *b != '[') return 0;
    *nb = b + 1;
    for (*ne = *nb; *ne < e && **ne != ']'; (*ne)++) ;
    trim(nb, ne);
    return 1;
}

static int parse_key(const char *b, const char *e, const char **kb, const char **ke,
                     const char **vb, const char **ve)
{
    const char *eq = memchr(b, '=', e - b);
    if (!eq) return 0;
    *kb = b; *ke = eq; trim(kb, ke);
    *vb = eq + 1; *ve = e; trim(vb, ve);
    return 1;
}

/* next line: [*b, *e) its text, returns the start of the following line */
static const char *next_line(const char *p, const char *end, const char **b, const char **e)
{
    const char *nl = memchr(p, '\n', end - p);
    *b = p;
    *e = nl ? nl : end;
    if (*e > *b && (*e)[-1] == '\r') (*e)--;
    return nl ? nl + 1 : end;
}

/* copy [b, e) into out (size bytes), cut at a UTF-8 boundary; returns count */
static int copy_out(const char *b, const char *e, char *out, int size)
{
    size_t n = e - b;
    if (size <= 0) return 0;
    if (n > (size_t)size - 1) {
        n = size - 1;
        while (n > 0 && ((unsigned char)b[n] & 0xC0) == 0x80) n--;
    }
    memcpy(out, b, n);
    out[n] = '\0';
    return (int)n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    const char *db, *de, *p, *end, *b, *e, *nb, *ne, *kb, *ke, *vb, *ve;
    char *path, *text;
    size_t len;
    int in_section = 0, n;

    db = def ? def : "";
    de = db + strlen(db);
    while (de > db && de[-1] == ' ') de--;
    if (!section || !key || !filePath) return copy_out(db, de, retVal, size);

    pthread_mutex_lock(&profile_lock);
    path = unix_path(filePath);
    text = read_all(path, &len);
    free(path);
    if (text) {
        for (p = text, end = text + len; p < end; ) {
            p = next_line(p, end, &b, &e);
            if (parse_section(b, e, &nb, &ne)) in_section = same_name(nb, ne, section);
            else if (in_section && parse_key(b, e, &kb, &ke, &vb, &ve) && same_name(kb, ke, key)) {
                if (ve - vb >= 2 && (*vb == '"' || *vb == '\'') && ve[-1] == *vb) { vb++; ve--; }
                db = vb; de = ve;
                break;
            }
        }
    }
    n = copy_out(db, de, retVal, size);
    free(text);
    pthread_mutex_unlock(&profile_lock);
    return n;
}

/* IniFile declares the result as long: a 64-bit integer, nonzero on success */
int64_t WritePrivateProfileString(const char *section, const char *key, const char *val,
                                  const char *filePath)
{
    const char *p, *end, *b, *e, *nb, *ne, *kb, *ke, *vb, *ve;
    const char *cut = NULL, *resume = NULL, *sec_end = NULL;
    const char *nl = "\r\n";
    char *path, *text;
    size_t len = 0;
    int in_section = 0, found_section = 0, ok = 0;
    FILE *f;

    if (!section || !key || !val || !filePath) return 0;

    pthread_mutex_lock(&profile_lock);
    path = unix_path(filePath);
    text = read_all(path, &len);
    if (!text) text = strdup("");
    end = text + len;

    /* where the new line goes: over the key's line, or after its section's last line */
    for (p = text; p < end && !cut; ) {
        const char *line = p;
        p = next_line(p, end, &b, &e);
        if (parse_section(b, e, &nb, &ne)) {
            if (in_section) break;
            in_section = same_name(nb, ne, section);
            if (in_section) { found_section = 1; sec_end = p; }
        } else if (in_section) {
            if (parse_key(b, e, &kb, &ke, &vb, &ve) && same_name(kb, ke, key)) {
                cut = line; resume = e;   /* the key keeps its own spelling */
                break;
            }
            trim(&b, &e);
            if (b != e) sec_end = p;
        }
    }

    f = fopen(path, "wb");
    if (f) {
        if (cut) {
            /* text up to the key's line, key=value, the rest from the line end */
            fwrite(text, 1, cut - text, f);
            fwrite(kb, 1, ke - kb, f);
            fprintf(f, "=%s", val);
            fwrite(resume, 1, end - resume, f);
        } else if (found_section) {
            fwrite(text, 1, sec_end - text, f);
            if (sec_end > text && sec_end[-1] != '\n') fputs(nl, f);
            fprintf(f, "%s=%s%s", key, val, nl);
            fwrite(sec_end, 1, end - sec_end, f);
        } else {
            fwrite(text, 1, len, f);
            if (len > 0 && text[len - 1] != '\n') fputs(nl, f);
            fprintf(f, "[%s]%s%s=%s%s", section, nl, key, val, nl);
        }
        ok = fclose(f) == 0;
    }
    free(path);
    free(text);
    pthread_mutex_unlock(&profile_lock);
    return ok;
}
