/* Stands in for HPDToast's native shortcut helper DLL (HPDToastHelper.dll): a shortcut here is a
   small text file that records its target and app id. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* The caller's UTF-16 string as a new UTF-8 string. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, i, o = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* Writes the shortcut at path_start, pointing to path_dest and carrying appID; missing parent
   folders are created. */
int Create(const uint16_t *path_start, const uint16_t *path_dest, const uint16_t *appID)
{
    char *path = to_utf8(path_start), *dest = to_utf8(path_dest), *id = to_utf8(appID);
    char *p;
    for (p = strchr(path + 1, '/'); p; p = strchr(p + 1, '/')) {
        *p = 0;
        mkdir(path, 0777);
        *p = '/';
    }
    FILE *f = fopen(path, "w");
    int ok = f != NULL;
    if (ok) {
        ok = fprintf(f, "target=%s\nappid=%s\n", dest, id) > 0;
        ok = fclose(f) == 0 && ok;
    }
    free(path);
    free(dest);
    free(id);
    return ok;
}

/* True when the shortcut at shortcutPath carries appID. */
int Check(const uint16_t *shortcutPath, const uint16_t *appID)
{
    char *path = to_utf8(shortcutPath), *id = to_utf8(appID);
    char line[4096];
    int found = 0;
    FILE *f = fopen(path, "r");
    if (f) {
        while (!found && fgets(line, sizeof line, f)) {
            line[strcspn(line, "\n")] = 0;
            found = strncmp(line, "appid=", 6) == 0 && strcmp(line + 6, id) == 0;
        }
        fclose(f);
    }
    free(path);
    free(id);
    return found;
}
