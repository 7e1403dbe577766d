/* Stand-in for the Windows shell's Shell Link COM object (CLSID 00021401-0000-0000-C000-000000000046),
 * which Mono reaches through CoCreateInstance in ole32.dll. Built into libole32.so and found on
 * LD_LIBRARY_PATH. Only what TaoLoiTat calls works: the four setters keep their UTF-16 values and
 * IPersistFile::Save writes the shortcut as UTF-8 text lines; every other slot answers E_NOTIMPL. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

typedef struct LoiTat {
    void **link, **persist; /* IShellLinkW, then IPersistFile */
    uint32_t refs;
    WCHAR *path, *dir, *desc, *icon;
    int iconIndex;
} LoiTat;

/* The shell's IIDs differ only in their first field: xxxxxxxx-0000-0000-C000-000000000046. */
static int la(const GUID *g, uint32_t d1)
{
    static const uint8_t d4[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return g->d1 == d1 && g->d2 == 0 && g->d3 == 0 && !memcmp(g->d4, d4, 8);
}

static WCHAR *chep(const WCHAR *w)
{
    size_t n = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    WCHAR *c = malloc((n + 1) * sizeof(WCHAR));
    memcpy(c, w, (n + 1) * sizeof(WCHAR));
    return c;
}

static char *utf8(const WCHAR *w)
{
    size_t n = 0, j = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[j++] = c;
        else if (c < 0x800) { s[j++] = 0xC0 | c >> 6; s[j++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[j++] = 0xE0 | c >> 12; s[j++] = 0x80 | (c >> 6 & 0x3F); s[j++] = 0x80 | (c & 0x3F); }
        else { s[j++] = 0xF0 | c >> 18; s[j++] = 0x80 | (c >> 12 & 0x3F); s[j++] = 0x80 | (c >> 6 & 0x3F); s[j++] = 0x80 | (c & 0x3F); }
    }
    s[j] = 0;
    return s;
}

static HRESULT QueryInterface(LoiTat *o, const GUID *iid, void **ppv)
{
    if (la(iid, 0) || la(iid, 0x000214F9)) *ppv = &o->link;
    else if (la(iid, 0x0000010B)) *ppv = &o->persist;
    else { *ppv = NULL; return E_NOINTERFACE; }
    o->refs++;
    return 0;
}

static uint32_t AddRef(LoiTat *o) { return ++o->refs; }

static uint32_t Release(LoiTat *o)
{
    if (--o->refs) return o->refs;
    free(o->path); free(o->dir); free(o->desc); free(o->icon); free(o);
    return 0;
}

static HRESULT KhongCo(void) { return E_NOTIMPL; }
static HRESULT SetDescription(LoiTat *o, const WCHAR *s) { free(o->desc); o->desc = chep(s); return 0; }
static HRESULT SetWorkingDirectory(LoiTat *o, const WCHAR *s) { free(o->dir); o->dir = chep(s); return 0; }
static HRESULT SetIconLocation(LoiTat *o, const WCHAR *s, int i) { free(o->icon); o->icon = chep(s); o->iconIndex = i; return 0; }
static HRESULT SetPath(LoiTat *o, const WCHAR *s) { free(o->path); o->path = chep(s); return 0; }

/* IPersistFile's methods get a pointer to o->persist. */
#define GOC(p) ((LoiTat *)((char *)(p) - offsetof(LoiTat, persist)))
static HRESULT PfQueryInterface(void *p, const GUID *iid, void **ppv) { return QueryInterface(GOC(p), iid, ppv); }
static uint32_t PfAddRef(void *p) { return AddRef(GOC(p)); }
static uint32_t PfRelease(void *p) { return Release(GOC(p)); }

static HRESULT Save(void *p, const WCHAR *ten, int nho)
{
    LoiTat *o = GOC(p);
    char *f = utf8(ten), *v[4] = { utf8(o->path), utf8(o->dir), utf8(o->desc), utf8(o->icon) };
    FILE *t = fopen(f, "w");
    if (t) {
        fprintf(t, "Target=%s\nWorkingDirectory=%s\nDescription=%s\nIcon=%s,%d\n", v[0], v[1], v[2], v[3], o->iconIndex);
        fclose(t);
    }
    free(f);
    for (int i = 0; i < 4; i++) free(v[i]);
    (void)nho;
    return t ? 0 : E_FAIL;
}

/* In the order that IShellLink.cs declares IShellLinkW, after IUnknown's three. */
static void *bangLink[] = {
    QueryInterface, AddRef, Release,
    KhongCo /* GetPath */, KhongCo /* GetIDList */, KhongCo /* SetIDList */, KhongCo /* GetDescription */,
    SetDescription, KhongCo /* GetWorkingDirectory */, SetWorkingDirectory, KhongCo /* GetArguments */,
    KhongCo /* SetArguments */, KhongCo /* GetHotkey */, KhongCo /* SetHotkey */, KhongCo /* GetShowCmd */,
    KhongCo /* SetShowCmd */, KhongCo /* GetIconLocation */, SetIconLocation, KhongCo /* SetRelativePath */,
    KhongCo /* Resolve */, SetPath,
};
static void *bangPersist[] = {
    PfQueryInterface, PfAddRef, PfRelease,
    KhongCo /* GetClassID */, KhongCo /* IsDirty */, KhongCo /* Load */, Save, KhongCo /* SaveCompleted */, KhongCo /* GetCurFile */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **ppv)
{
    (void)ctx;
    *ppv = NULL;
    if (!la(clsid, 0x00021401)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    LoiTat *o = calloc(1, sizeof *o);
    o->link = bangLink;
    o->persist = bangPersist;
    o->refs = 1;
    HRESULT hr = QueryInterface(o, iid, ppv);
    Release(o);
    return hr;
}
