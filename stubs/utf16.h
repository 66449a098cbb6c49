/* UTF-8 <-> UTF-16 for the stand-ins in this folder: Windows' wide strings are UTF-16
   (uint16_t), Linux paths and the sample files are UTF-8. */
#include <stdint.h>
#include <stdlib.h>

/* Writes s as UTF-16 into dest (when not NULL), without a terminator; gives the units. */
static size_t utf8_para_utf16(const char *s, uint16_t *dest)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int resto = 0;
        if (c >= 0xC0) {
            resto = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> resto;
        } else if (c >= 0x80) {
            c = 0xFFFD;
        }
        for (; resto > 0 && (*p & 0xC0) == 0x80; resto--) {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (resto > 0) {
            c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (dest) {
                dest[n] = (uint16_t)(0xD800 | ((c - 0x10000) >> 10));
                dest[n + 1] = (uint16_t)(0xDC00 | ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (dest) {
                dest[n] = (uint16_t)c;
            }
            n++;
        }
    }
    return n;
}

/* A new UTF-8 copy of the terminated UTF-16 string s; free it after use. */
static char *utf16_para_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) {
        n++;
    }
    char *r = malloc(n * 3 + 1), *o = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return r;
}
