/* Stand-in for kernel32.dll's DeleteFile off Windows: the installer's csproj builds it into
   kernel32.dll.so beside Installer.dll. Takes the UTF-16 path, unlinks that file and returns
   nonzero on success. */
#include <stdint.h>
#include <unistd.h>

int DeleteFile(const uint16_t *path)
{
    char utf8[4096];
    size_t n = 0;
    for (; *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) {
            utf8[n++] = (char)c;
        } else if (c < 0x800) {
            utf8[n++] = (char)(0xC0 | c >> 6);
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            utf8[n++] = (char)(0xE0 | c >> 12);
            utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            utf8[n++] = (char)(0xF0 | c >> 18);
            utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    if (*path)
        return 0; /* longer than any path this machine takes */
    utf8[n] = '\0';
    return unlink(utf8) == 0;
}
