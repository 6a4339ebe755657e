/* Stand-in for the Windows shell's ShellLink COM object, for running ShortcutHelper under Mono on
 * Linux. Mono creates [ComImport] classes through CoCreateInstance in the library it loads as
 * ole32.dll; this one makes a single object that answers IUnknown, IShellLinkW and IPersistFile.
 * Save writes the fields to a file of this stand-in's own form and Load reads them back; any other
 * file fails to load. Only the members ShortcutHelper calls work; the other slots return E_NOTIMPL.
 * Build: gcc -shared -fPIC -o build/ole32/libole32.so stubs/ole32.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_E_NOTREGISTERED ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const char Magic[8] = {'S', 'L', 'N', 'K', 'S', 'T', 'U', 'B'};

enum { FieldPath, FieldWorkingDirectory, FieldArguments, FieldIconPath, FieldCount };

typedef struct Link {
    void **linkVtbl;    /* IShellLinkW */
    void **persistVtbl; /* IPersistFile */
    uint32_t refs;
    int32_t showCommand, iconIndex;
    uint32_t lengths[FieldCount];
    WCHAR *fields[FieldCount];
} Link;

static Link *FromPersist(void *self) { return (Link *)((void **)self - 1); }

static uint32_t Length(const WCHAR *text) {
    uint32_t n = 0;
    while (text && text[n]) n++;
    return n;
}

static HRESULT SetField(Link *link, int field, const WCHAR *text) {
    uint32_t n = Length(text);
    WCHAR *copy = malloc((n + 1) * sizeof(WCHAR));
    if (!copy) return E_FAIL;
    if (n) memcpy(copy, text, n * sizeof(WCHAR));
    copy[n] = 0;
    free(link->fields[field]);
    link->fields[field] = copy;
    link->lengths[field] = n;
    return S_OK;
}

static HRESULT GetField(Link *link, int field, WCHAR *buffer, int size) {
    uint32_t n = link->lengths[field];
    if (!buffer || size <= 0) return E_INVALIDARG;
    if (n > (uint32_t)size - 1) n = (uint32_t)size - 1;
    if (n) memcpy(buffer, link->fields[field], n * sizeof(WCHAR));
    buffer[n] = 0;
    return S_OK;
}

/* The file name arrives as UTF-16; fopen wants UTF-8. */
static char *Utf8(const WCHAR *text) {
    uint32_t n = Length(text), i, o = 0;
    char *out = malloc(n * 4 + 1);
    if (!out) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

static HRESULT QueryInterface(Link *link, const GUID *iid, void **out) {
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &link->linkVtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &link->persistVtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}

static uint32_t AddRef(Link *link) { return ++link->refs; }

static uint32_t Release(Link *link) {
    int i;
    if (--link->refs) return link->refs;
    for (i = 0; i < FieldCount; i++) free(link->fields[i]);
    free(link);
    return 0;
}

/* IShellLinkW, in the order of ShortcutHelper's IShortcutLink. */
static HRESULT LinkQueryInterface(Link *self, const GUID *iid, void **out) { return QueryInterface(self, iid, out); }
static uint32_t LinkAddRef(Link *self) { return AddRef(self); }
static uint32_t LinkRelease(Link *self) { return Release(self); }
static HRESULT GetPath(Link *self, WCHAR *file, int size, void *findData, uint32_t flags) { return GetField(self, FieldPath, file, size); }
static HRESULT GetIdList(Link *self, void **list) { return E_NOTIMPL; }
static HRESULT SetIdList(Link *self, void *list) { return E_NOTIMPL; }
/* Nothing sets a description here, so it is always empty. */
static HRESULT GetDescription(Link *self, WCHAR *name, int size) {
    if (!name || size <= 0) return E_INVALIDARG;
    name[0] = 0;
    return S_OK;
}
static HRESULT SetDescription(Link *self, const WCHAR *name) { return E_NOTIMPL; }
static HRESULT GetWorkingDirectory(Link *self, WCHAR *dir, int size) { return GetField(self, FieldWorkingDirectory, dir, size); }
static HRESULT SetWorkingDirectory(Link *self, const WCHAR *dir) { return SetField(self, FieldWorkingDirectory, dir); }
static HRESULT GetArguments(Link *self, WCHAR *args, int size) { return GetField(self, FieldArguments, args, size); }
static HRESULT SetArguments(Link *self, const WCHAR *args) { return SetField(self, FieldArguments, args); }
static HRESULT GetHotkey(Link *self, uint16_t *hotkey) { return E_NOTIMPL; }
static HRESULT SetHotkey(Link *self, uint16_t hotkey) { return E_NOTIMPL; }
static HRESULT GetShowCommand(Link *self, int32_t *value) {
    *value = self->showCommand;
    return S_OK;
}
static HRESULT SetShowCommand(Link *self, int32_t value) {
    self->showCommand = value;
    return S_OK;
}
static HRESULT GetIconLocation(Link *self, WCHAR *path, int size, int32_t *index) { return E_NOTIMPL; }
static HRESULT SetIconLocation(Link *self, const WCHAR *path, int32_t index) {
    self->iconIndex = index;
    return SetField(self, FieldIconPath, path);
}
static HRESULT SetRelativePath(Link *self, const WCHAR *path, uint32_t reserved) { return E_NOTIMPL; }
static HRESULT Resolve(Link *self, void *window, uint32_t flags) { return E_NOTIMPL; }
static HRESULT SetPath(Link *self, const WCHAR *file) { return SetField(self, FieldPath, file); }

/* IPersistFile: the file holds the magic, the show command, the icon index, then each field as a
 * length and its UTF-16 units. */
static HRESULT PersistQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(FromPersist(self), iid, out); }
static uint32_t PersistAddRef(void *self) { return AddRef(FromPersist(self)); }
static uint32_t PersistRelease(void *self) { return Release(FromPersist(self)); }
static HRESULT GetClassId(void *self, GUID *clsid) { return E_NOTIMPL; }
static HRESULT IsDirty(void *self) { return E_NOTIMPL; }

static HRESULT Load(void *self, const WCHAR *fileName, uint32_t mode) {
    Link *link = FromPersist(self);
    Link read = {0};
    char magic[8], *name = Utf8(fileName);
    HRESULT result = E_FAIL;
    int i, ok;
    FILE *file = name ? fopen(name, "rb") : NULL;
    free(name);
    if (!file) return E_FAIL;
    ok = fread(magic, 1, 8, file) == 8 && !memcmp(magic, Magic, 8) && fread(&read.showCommand, 4, 1, file) == 1 && fread(&read.iconIndex, 4, 1, file) == 1;
    for (i = 0; ok && i < FieldCount; i++) {
        ok = fread(&read.lengths[i], 4, 1, file) == 1 && read.lengths[i] < 32768 && (read.fields[i] = calloc(read.lengths[i] + 1, sizeof(WCHAR))) != NULL &&
             fread(read.fields[i], sizeof(WCHAR), read.lengths[i], file) == read.lengths[i];
    }
    ok = ok && fgetc(file) == EOF;
    fclose(file);
    for (i = 0; i < FieldCount; i++) {
        if (ok) result = SetField(link, i, read.fields[i]);
        free(read.fields[i]);
    }
    if (ok) {
        link->showCommand = read.showCommand;
        link->iconIndex = read.iconIndex;
    }
    return result;
}

static HRESULT Save(void *self, const WCHAR *fileName, int32_t remember) {
    Link *link = FromPersist(self);
    char *name = Utf8(fileName);
    int i, ok;
    FILE *file = name ? fopen(name, "wb") : NULL;
    free(name);
    if (!file) return E_FAIL;
    ok = fwrite(Magic, 1, 8, file) == 8 && fwrite(&link->showCommand, 4, 1, file) == 1 && fwrite(&link->iconIndex, 4, 1, file) == 1;
    for (i = 0; ok && i < FieldCount; i++)
        ok = fwrite(&link->lengths[i], 4, 1, file) == 1 && fwrite(link->fields[i], sizeof(WCHAR), link->lengths[i], file) == link->lengths[i];
    return fclose(file) == 0 && ok ? S_OK : E_FAIL;
}

static HRESULT SaveCompleted(void *self, const WCHAR *fileName) { return E_NOTIMPL; }
static HRESULT GetCurFile(void *self, WCHAR **fileName) { return E_NOTIMPL; }

static void *LinkVtbl[] = {
    LinkQueryInterface, LinkAddRef, LinkRelease, GetPath, GetIdList, SetIdList, GetDescription, SetDescription,
    GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey, GetShowCommand,
    SetShowCommand, GetIconLocation, SetIconLocation, SetRelativePath, Resolve, SetPath};
static void *PersistVtbl[] = {
    PersistQueryInterface, PersistAddRef, PersistRelease, GetClassId, IsDirty, Load, Save, SaveCompleted, GetCurFile};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    Link *link;
    HRESULT result;
    int i;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return CLASS_E_NOTREGISTERED;
    link = calloc(1, sizeof(Link));
    if (!link) return E_FAIL;
    link->linkVtbl = LinkVtbl;
    link->persistVtbl = PersistVtbl;
    link->refs = 1;
    for (i = 0; i < FieldCount; i++) SetField(link, i, NULL);
    result = QueryInterface(link, iid, out);
    Release(link);
    return result;
}
