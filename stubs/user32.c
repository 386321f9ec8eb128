/* Stand-in for user32.dll's MessageBoxW, which the launcher calls to show its
   messages. Built into stubs/libuser32.so, which Mono loads for
   DllImport("user32.dll"). Writes the caption and the text to standard error,
   UTF-16 written out as UTF-8, and returns IDOK. */
#include <stdint.h>
#include <stdio.h>

static void put(const uint16_t *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        /* n continuation bytes of six bits each, after a lead byte of n + 1 ones */
        int n = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        fputc(n ? (0xFF << (7 - n) & 0xFF) | c >> 6 * n : c, stderr);
        while (n--) {
            fputc(0x80 | (c >> 6 * n & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    put(caption);
    fputs("\n", stderr);
    put(text);
    fputs("\n", stderr);
    return 1; /* IDOK */
}
