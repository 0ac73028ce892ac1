/*
 * Stand-in for the Windows shell (shell32.dll) on machines that have none, such as Linux with
 * Mono. The build compiles it into the output folder as libshell32.so when not on Windows, where
 * Mono finds it beside the program. It gives no file icons (SHGetFileInfoW returns 0 and leaves
 * the icon handle empty) and no shell thumbnails (SHCreateItemFromParsingName fails), so the
 * program falls back to its own drawing and image decoding.
 */
#include <stdint.h>

uintptr_t SHGetFileInfoW(const void *path, unsigned attr, void *info, unsigned cb, unsigned flags)
{
    return 0;
}

int SHCreateItemFromParsingName(const void *path, void *bc, const void *riid, void **out)
{
    if (out) *out = 0;
    return (int)0x80004005; /* E_FAIL */
}
