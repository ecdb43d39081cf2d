/*
 * Stand-in for the Windows API and C runtime functions that SymbolMessages calls, so that the
 * library runs on Mono under Linux. SymbolMessages.dll.config maps kernel32.dll, user32.dll,
 * advapi32.dll and msvcrt.dll here. Text is UTF-16 (2-byte chars), as on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef unsigned short wchar16;

unsigned int wcslen(const wchar16 *s)
{
    unsigned int n = 0;
    while (s[n] != 0)
        n++;
    return n;
}

/* Copies at most count chars and a terminator; 22 (EINVAL) for bad arguments, 34 (ERANGE) when
   that does not fit in size chars. */
int wcsncpy_s(wchar16 *dst, unsigned int size, const wchar16 *src, unsigned int count)
{
    unsigned int n = 0;
    if (dst == NULL || size == 0)
        return 22;
    if (src == NULL) {
        dst[0] = 0;
        return 22;
    }
    while (n < count && src[n] != 0)
        n++;
    if (n >= size) {
        dst[0] = 0;
        return 34;
    }
    for (unsigned int i = 0; i < n; i++)
        dst[i] = src[i];
    dst[n] = 0;
    return 0;
}

/* Pointers are stored XORed with a value of this process; encoding twice gives the pointer back. */
static uintptr_t pointer_cookie(void)
{
    static uintptr_t cookie;
    if (cookie == 0)
        cookie = (((uintptr_t)getpid() << 20) ^ (uintptr_t)&cookie) | 1;
    return cookie;
}

void *_encode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ pointer_cookie());
}

void *_decode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ pointer_cookie());
}

/* The buffers, modules and keys that the library releases are the host's; nothing here
   allocates them, so the releases only report the result. */
void ReleaseBuffer(void *buffer)
{
    (void)buffer;
}

int FreeLibrary(void *module)
{
    return module != NULL;
}

int RegCloseKey(void *key)
{
    return key != NULL ? 0 : 6; /* ERROR_SUCCESS, ERROR_INVALID_HANDLE */
}

void _cexit(void)
{
    fflush(NULL);
}

/* One line on standard error for each trace message. */
unsigned int TraceMessage(uint64_t logger, unsigned int flags, const unsigned char *guid,
                          unsigned short number, int end)
{
    (void)end;
    fprintf(stderr, "TraceMessage logger=%llx flags=%u guid=", (unsigned long long)logger, flags);
    for (int i = 0; i < 16; i++)
        fprintf(stderr, "%02x", guid != NULL ? guid[i] : 0);
    fprintf(stderr, " number=%u\n", number);
    return 0;
}
