/* Stand-in for Windows' kernel32 MoveFileEx, which Mono does not provide. build.sh compiles it to
   build/libkernel32.so and maps it in through build/mono.config (MONO_CONFIG). The paths arrive as
   UTF-16; they are converted to UTF-8 and renamed, which replaces an existing target in one step,
   as MOVEFILE_REPLACE_EXISTING asks. Returns nonzero on success; errno tells the failure. */
#include <stdio.h>
#include <stdint.h>

static void utf8(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int MoveFileEx(const uint16_t *source, const uint16_t *target, int flags) {
    char from[4096], to[4096];
    (void)flags;
    utf8(source, from, sizeof from);
    utf8(target, to, sizeof to);
    return rename(from, to) == 0;
}
