/* Stand-in for the one kernel32 call a job makes on Linux: WritePrivateProfileString.
 * Built as libkernel32.so, which Mono finds for DllImport("kernel32") beside the exe or
 * on LD_LIBRARY_PATH. It writes key=value into [section] of the INI file, adding the
 * file, section or key where absent and replacing the value where present. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static const char *trim(const char *s, size_t *len)
{
    while (*len && isspace((unsigned char)*s)) { s++; (*len)--; }
    while (*len && isspace((unsigned char)s[*len - 1])) (*len)--;
    return s;
}

static int same(const char *s, size_t len, const char *name)
{
    return strlen(name) == len && strncasecmp(s, name, len) == 0;
}

long long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *path = strdup(filePath), *p, *text, *out;
    for (p = path; *p; p++) if (*p == '\\') *p = '/';

    long size = 0;
    FILE *f = fopen(path, "rb");
    if (f) { fseek(f, 0, SEEK_END); size = ftell(f); rewind(f); }
    text = malloc(size + 2);
    if (f) { size = (long)fread(text, 1, size, f); fclose(f); }
    if (size && text[size - 1] != '\n') text[size++] = '\n';
    text[size] = 0;

    size_t cap = size + strlen(section) + strlen(key) + strlen(val) + 16;
    out = malloc(cap);
    out[0] = 0;
    int in_section = 0, done = 0;
    char *line = text;
    while (*line) {
        char *end = strchr(line, '\n') + 1;
        size_t len = end - line - 1;
        const char *t = trim(line, &len);
        if (len && t[0] == '[') {
            if (in_section && !done) { sprintf(out + strlen(out), "%s=%s\n", key, val); done = 1; }
            in_section = len > 1 && t[len - 1] == ']' && same(t + 1, len - 2, section);
        } else if (in_section && !done) {
            const char *eq = memchr(t, '=', len);
            size_t klen = eq ? (size_t)(eq - t) : 0;
            if (eq && same(trim(t, &klen), klen, key)) {
                sprintf(out + strlen(out), "%s=%s\n", key, val);
                done = 1;
                line = end;
                continue;
            }
        }
        strncat(out, line, end - line);
        line = end;
    }
    if (!done) {
        if (!in_section) sprintf(out + strlen(out), "[%s]\n", section);
        sprintf(out + strlen(out), "%s=%s\n", key, val);
    }

    int ok = 0;
    f = fopen(path, "wb");
    if (f) { ok = fputs(out, f) >= 0; ok = (fclose(f) == 0) && ok; }
    free(path); free(text); free(out);
    return ok;
}
