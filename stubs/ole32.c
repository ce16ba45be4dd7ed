/* Stand-in for the Windows shell's folder dialog, which is part of Windows and is not rebuilt here.
 * Mono's COM interop creates FolderPicker's [ComImport] dialog (src/Access.cs) by calling CoCreateInstance
 * from ole32.dll, which it finds as libole32.so on LD_LIBRARY_PATH; this library answers it. The folder
 * the person picks is the environment variable PICKED_FOLDER; unset or empty, the dialog is cancelled.
 * The objects are called through their vtables in the order FolderPicker declares its interfaces.
 * Built by the README's commands: gcc -shared -fPIC -o stubs/libole32.so stubs/ole32.c */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define CLASS_E_NOTREG ((HRESULT)0x80040154)
#define CANCELLED ((HRESULT)0x800704C7) /* HRESULT_FROM_WIN32(ERROR_CANCELLED) */

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FileOpenDialog = { 0xDC1C5A9C, 0xE88A, 0x4DDE, { 0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7 } };
static const GUID IID_IFileOpenDialog = { 0x42f85136, 0xdb7e, 0x439c, { 0x85, 0xf1, 0xe4, 0x07, 0x5d, 0x13, 0x5f, 0xc8 } };
static const GUID IID_IShellItem = { 0x43826D1E, 0xE718, 0x42EE, { 0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE } };

/* The dialog and the shell item share one layout: a vtable, a reference count and a folder. */
typedef struct Object
{
    void **vtbl;
    const GUID *iid;
    int refs;
    uint32_t options;
    char *folder;
} Object;

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT query_interface(Object *self, const GUID *riid, void **out)
{
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(riid, self->iid, sizeof(GUID)) != 0)
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t add_ref(Object *self) { return ++self->refs; }

static uint32_t release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0)
    {
        free(self->folder);
        free(self);
    }
    return refs;
}

static Object *create(void **vtbl, const GUID *iid, const char *folder)
{
    Object *o = calloc(1, sizeof(Object));
    o->vtbl = vtbl;
    o->iid = iid;
    o->folder = folder ? strdup(folder) : NULL;
    return o;
}

/* IShellItem */

/* The folder as the UTF-16 string that Mono reads from an out LPWStr and then frees. */
static HRESULT get_display_name(Object *self, uint32_t sigdn, uint16_t **name)
{
    const unsigned char *s = (const unsigned char *)self->folder;
    uint16_t *w = malloc((strlen(self->folder) + 1) * sizeof(uint16_t)), *p = w;
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            *p++ = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        *p++ = (uint16_t)c;
    }
    *p = 0;
    *name = w;
    return S_OK;
}

static void *item_vtbl[8] = {
    query_interface, add_ref, release,
    not_implemented, not_implemented, /* BindToHandler, GetParent */
    get_display_name,
    not_implemented, not_implemented, /* GetAttributes, Compare */
};

/* IFileOpenDialog */

static HRESULT show(Object *self, void *parent)
{
    const char *picked = getenv("PICKED_FOLDER");
    if (picked == NULL || *picked == 0) return CANCELLED;
    free(self->folder);
    self->folder = strdup(picked);
    return S_OK;
}

static HRESULT set_options(Object *self, uint32_t options)
{
    self->options = options;
    return S_OK;
}

static HRESULT get_options(Object *self, uint32_t *options)
{
    *options = self->options;
    return S_OK;
}

static HRESULT accept(Object *self, void *value) { return S_OK; }

static HRESULT get_result(Object *self, Object **item)
{
    if (self->folder == NULL) return E_UNEXPECTED;
    *item = create(item_vtbl, &IID_IShellItem, self->folder);
    (*item)->refs = 1;
    return S_OK;
}

static void *dialog_vtbl[29] = {
    query_interface, add_ref, release,
    show,
    not_implemented, not_implemented, not_implemented, /* SetFileTypes, SetFileTypeIndex, GetFileTypeIndex */
    not_implemented, not_implemented,                  /* Advise, Unadvise */
    set_options, get_options,
    not_implemented, not_implemented, not_implemented, /* SetDefaultFolder, SetFolder, GetFolder */
    not_implemented, not_implemented, not_implemented, /* GetCurrentSelection, SetFileName, GetFileName */
    accept, accept,                                    /* SetTitle, SetOkButtonLabel */
    not_implemented,                                   /* SetFileNameLabel */
    get_result,
    not_implemented, not_implemented, not_implemented, /* AddPlace, SetDefaultExtension, Close */
    accept,                                            /* SetClientGuid */
    not_implemented, not_implemented, not_implemented, /* ClearClientData, SetFilter, GetResults */
    not_implemented,                                   /* GetSelectedItems */
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *riid, void **out)
{
    if (memcmp(clsid, &CLSID_FileOpenDialog, sizeof(GUID)) != 0)
    {
        *out = NULL;
        return CLASS_E_NOTREG;
    }
    Object *dialog = create(dialog_vtbl, &IID_IFileOpenDialog, NULL);
    HRESULT hr = query_interface(dialog, riid, out);
    if (hr != S_OK) free(dialog);
    return hr;
}
