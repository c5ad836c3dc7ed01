/* Stand-in for the Windows DLLs the module imports (msvcrt/C++ runtime,
 * OLEAUT32, KERNEL32, ATL): only the functions the module calls, doing the
 * real work on Linux. Built as libwin32.so and reached through Mono's dllmap. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/random.h>
#include <time.h>
#include <unistd.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0 /* old headers: the address is only a hint */
#endif

typedef struct {
    uint32_t cbSize;
    uint32_t hInstTypeLib;
    uint32_t objMapFirst;
    uint32_t objMapLast;
    pthread_mutex_t csObjMap;
} CAtlComModule;
_Static_assert(sizeof(CAtlComModule) <= 64, "the C# side allocates 64 bytes");

/* ---- Low heap: the module keeps addresses in 32-bit ints, so all blocks
 * come from one arena below 2 GB. Power-of-two classes, 16-byte header. ---- */
#define ARENA_SIZE (256u << 20)
#define MIN_CLASS 5 /* 32 bytes */
#define MAX_CLASS 28 /* the whole arena */

static pthread_mutex_t heap_lock = PTHREAD_MUTEX_INITIALIZER;
static char *arena, *arena_top;
static void *free_list[MAX_CLASS + 1];

static void map_arena(void)
{
    static const uintptr_t hints[] = { 0x10000000, 0x20000000, 0x30000000,
                                       0x40000000, 0x50000000, 0x60000000 };
    for (size_t i = 0; i < sizeof hints / sizeof hints[0]; i++) {
        char *p = mmap((void *)hints[i], ARENA_SIZE, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == MAP_FAILED)
            continue;
        if ((uintptr_t)p + ARENA_SIZE <= 0x80000000u) {
            arena = arena_top = p;
            return;
        }
        munmap(p, ARENA_SIZE);
    }
    fprintf(stderr, "win32 stub: cannot map a %u MB heap below 2 GB\n", ARENA_SIZE >> 20);
    abort();
}

void *new(uint32_t size)
{
    unsigned k = MIN_CLASS;
    while (k <= MAX_CLASS && ((uint64_t)1 << k) < (uint64_t)size + 16)
        k++;
    if (k > MAX_CLASS)
        return NULL;
    char *b = NULL;
    pthread_mutex_lock(&heap_lock);
    if (!arena)
        map_arena();
    if (free_list[k]) {
        b = free_list[k];
        free_list[k] = *(void **)(b + 16);
    } else if ((size_t)(arena + ARENA_SIZE - arena_top) >= ((size_t)1 << k)) {
        b = arena_top;
        arena_top += (size_t)1 << k;
    }
    pthread_mutex_unlock(&heap_lock);
    if (!b)
        return NULL;
    *(uint32_t *)b = k;
    return b + 16;
}

void delete(void *p)
{
    if (!p)
        return;
    char *b = (char *)p - 16;
    unsigned k = *(uint32_t *)b;
    pthread_mutex_lock(&heap_lock);
    if (b < arena || b >= arena_top || k < MIN_CLASS || k > MAX_CLASS) {
        fprintf(stderr, "win32 stub: delete of %p, not a heap block\n", p);
        abort();
    }
    *(void **)p = free_list[k];
    free_list[k] = b;
    pthread_mutex_unlock(&heap_lock);
}

void DeleteArray(void *p) { delete(p); }

/* ---- BSTR: 4-byte byte-length prefix, characters, two zero bytes ---- */
uint16_t *SysAllocStringByteLen(const char *src, uint32_t len)
{
    if (len > UINT32_MAX - 6)
        return NULL;
    char *p = new(len + 6);
    if (!p)
        return NULL;
    memcpy(p, &len, 4);
    if (src)
        memcpy(p + 4, src, len);
    p[4 + len] = p[5 + len] = 0;
    return (uint16_t *)(p + 4);
}

uint16_t *SysAllocString(const uint16_t *s)
{
    if (!s)
        return NULL;
    size_t n = 0;
    while (s[n])
        n++;
    if (n > (UINT32_MAX - 6) / 2)
        return NULL;
    return SysAllocStringByteLen((const char *)s, (uint32_t)(n * 2));
}

void SysFreeString(uint16_t *b)
{
    if (b)
        delete((char *)b - 4);
}

uint32_t SysStringByteLen(uint16_t *b)
{
    uint32_t n = 0;
    if (b)
        memcpy(&n, (char *)b - 4, 4);
    return n;
}

/* 32-bit VARIANT: vt at offset 0, the BSTR's 32-bit address at offset 8. */
int32_t VariantClear(void *v)
{
    if (!v)
        return (int32_t)0x80070057; /* E_INVALIDARG */
    uint16_t vt;
    uint32_t bstr;
    memcpy(&vt, v, 2);
    memcpy(&bstr, (char *)v + 8, 4);
    if (vt == 8)
        SysFreeString((uint16_t *)(uintptr_t)bstr);
    vt = 0;
    memcpy(v, &vt, 2);
    return 0;
}

/* ---- KERNEL32 ---- */
int32_t MultiByteToWideChar(uint32_t codePage, uint32_t flags, const char *mb,
                            int32_t mbLen, uint16_t *wide, int32_t wideLen)
{
    (void)flags;
    if (!mb || mbLen == 0 || mbLen < -1 || wideLen < 0)
        return 0;
    const unsigned char *s = (const unsigned char *)mb;
    size_t n = mbLen == -1 ? strlen(mb) + 1 : (size_t)mbLen, i = 0;
    int32_t out = 0, room = wide ? wideLen : 0;
    while (i < n) {
        uint32_t c = s[i], need = 0, min = 0;
        if (codePage == 65001 && c >= 0x80) {
            if (c >= 0xC2 && c <= 0xDF) need = 1, min = 0x80, c &= 0x1F;
            else if (c >= 0xE0 && c <= 0xEF) need = 2, min = 0x800, c &= 0x0F;
            else if (c >= 0xF0 && c <= 0xF4) need = 3, min = 0x10000, c &= 0x07;
            uint32_t j = 0;
            while (j < need && i + 1 + j < n && (s[i + 1 + j] & 0xC0) == 0x80)
                c = (c << 6) | (s[i + 1 + j++] & 0x3F);
            if (need == 0 || j < need || c < min || c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF))
                c = 0xFFFD, need = 0; /* invalid: replace one byte */
        }
        i += 1 + need;
        int units = c > 0xFFFF ? 2 : 1;
        if (room) {
            if (out + units > room)
                return 0;
            if (units == 2) {
                wide[out] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
                wide[out + 1] = (uint16_t)(0xDC00 + (c & 0x3FF));
            } else {
                wide[out] = (uint16_t)c;
            }
        }
        out += units;
    }
    return out;
}

static uintptr_t secret;
static pthread_once_t secret_once = PTHREAD_ONCE_INIT;

static void make_secret(void)
{
    if (getrandom(&secret, sizeof secret, 0) != sizeof secret)
        secret = ((uintptr_t)getpid() << 32) ^ (uintptr_t)time(NULL) ^ (uintptr_t)&secret;
}

void *EncodePointer(void *p)
{
    pthread_once(&secret_once, make_secret);
    return (void *)((uintptr_t)p ^ secret);
}

void *DecodePointer(void *p) { return EncodePointer(p); }

/* ---- C runtime ---- */
void _invalid_parameter_noinfo_noreturn(void)
{
    fprintf(stderr, "win32 stub: invalid parameter passed to a C runtime function\n");
    abort();
}

void _Xbad_alloc(void)
{
    fprintf(stderr, "win32 stub: std::bad_alloc (out of memory)\n");
    abort();
}

void _cexit(void) { fflush(NULL); }

/* ---- ATL ---- */
CAtlComModule *AtlComModuleConstruct(CAtlComModule *m)
{
    m->cbSize = sizeof *m;
    m->hInstTypeLib = m->objMapFirst = m->objMapLast = 0;
    if (pthread_mutex_init(&m->csObjMap, NULL) != 0)
        m->cbSize = 0;
    return m;
}

void AtlComModuleTerm(CAtlComModule *m)
{
    if (m->cbSize == 0)
        return;
    pthread_mutex_destroy(&m->csObjMap);
    m->cbSize = 0;
}

void AtlComModuleDestruct(CAtlComModule *m) { AtlComModuleTerm(m); }
