/* Stand-in helpers shared by the native stand-ins: UTF-16 to UTF-8 and a time stamp. */
#ifndef STUB_COMMON_H
#define STUB_COMMON_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Converts a NUL-terminated UTF-16 string to a newly allocated UTF-8 string. */
static inline char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, i = 0, o = 0;
    char *out;
    if (s == NULL) return strdup("");
    while (s[n]) n++;
    out = malloc(n * 4 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static inline void time_stamp(char *buf, size_t size)
{
    time_t now = time(NULL);
    struct tm tmv;
    localtime_r(&now, &tmv);
    strftime(buf, size, "%Y-%m-%d %H:%M:%S", &tmv);
}
#endif
