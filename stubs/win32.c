/*
 * Stand-in for the few Windows calls that Mono lacks and the jobs reach (kernel32 CreateFile,
 * shell32 SHObjectProperties, ole32 CoCreateInstance of the shell's file dialog). It is mapped
 * for Mono in place of those DLLs by the config that build.sh writes; nothing here runs on
 * Windows. Failures are reported through errno as the Win32 code, which Mono hands to
 * Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005)
#define OPEN_REPARSE_POINT 0x00200000u
/* Rights that ask to change the object: write data or add a file, add a folder, delete a child,
   write attributes, delete, write DAC or owner, generic write and generic all. */
#define WRITE_RIGHTS (0x2u | 0x4u | 0x40u | 0x100u | 0x10000u | 0x40000u | 0x80000u | 0x40000000u | 0x10000000u)

/* Converts length bytes of text between encodings into a zeroed malloc'd buffer, so the result ends
   with NUL in either. */
static char *convert(const char *from, const char *to, const char *text, size_t length) {
    size_t room = length * 4 + 4, left = room;
    char *out = calloc(1, room), *next = out, *in = (char *)text;
    iconv_t cd = iconv_open(to, from);
    size_t inleft = length;
    iconv(cd, &in, &inleft, &next, &left);
    iconv_close(cd);
    return out;
}
static size_t wide_length(const uint16_t *text) { size_t n = 0; while (text[n]) n++; return n; }
static char *narrow(const uint16_t *text) { return convert("UTF-16LE", "UTF-8", (const char *)text, wide_length(text) * 2); }

static int win32_error(int error) {
    switch (error) {
    case ENOENT: return 2;
    case ENOTDIR: return 3;
    case EACCES: case EPERM: case EROFS: return 5;
    case EBUSY: case ETXTBSY: return 32;
    default: return 31; /* ERROR_GEN_FAILURE */
    }
}

/* kernel32 CreateFile: opens the path (the link itself when asked) and checks the asked write
   rights against the file system. Returns the descriptor, or -1 with errno set to the Win32 code. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *tmpl) {
    (void)share; (void)security; (void)disposition; (void)tmpl;
    char *path = narrow(name);
    int fd = open(path, O_PATH | O_CLOEXEC | ((flags & OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0));
    int error = fd < 0 ? errno : 0;
    if (fd >= 0 && (access & WRITE_RIGHTS) && faccessat(AT_FDCWD, path, W_OK, AT_EACCESS) != 0) { error = errno; close(fd); fd = -1; }
    free(path);
    if (fd < 0) errno = win32_error(error);
    return fd;
}

/* shell32 SHObjectProperties: there is no shell to show a properties sheet, so it succeeds when the
   named file exists. */
int SHObjectProperties(void *owner, uint32_t type, const uint16_t *name, const uint16_t *page) {
    (void)owner; (void)type; (void)page;
    char *path = narrow(name);
    int found = access(path, F_OK) == 0;
    free(path);
    return found;
}

/* ole32 CoCreateInstance of the file dialog: one object whose vtable follows IFileDialog (after
   IUnknown), and the IShellItem that GetResult hands back. With no dialog to show, Show succeeds only
   when STUB_FOLDER names the folder to pick. */
typedef struct Object { void **vtable; int refs; uint32_t options; } Object;
static HRESULT query(Object *self, const void *iid, void **out) { (void)iid; self->refs++; *out = self; return S_OK; }
static uint32_t add_ref(Object *self) { return ++self->refs; }
static uint32_t release(Object *self) { int left = --self->refs; if (left == 0) free(self); return left; }
static HRESULT ok(Object *self) { (void)self; return S_OK; }
static HRESULT show(Object *self, void *owner) { (void)self; (void)owner; return getenv("STUB_FOLDER") ? S_OK : E_FAIL; }
static HRESULT set_options(Object *self, uint32_t options) { self->options = options; return S_OK; }
static HRESULT get_options(Object *self, uint32_t *options) { *options = self->options; return S_OK; }
static HRESULT set_text(Object *self, const uint16_t *text) { (void)self; (void)text; return S_OK; }
static HRESULT display_name(Object *self, uint32_t format, uint16_t **name) {
    (void)self; (void)format;
    const char *folder = getenv("STUB_FOLDER");
    if (!folder) return E_FAIL;
    *name = (uint16_t *)convert("UTF-8", "UTF-16LE", folder, strlen(folder));
    return S_OK;
}
static void *item_table[] = { query, add_ref, release, ok, ok, display_name };
static Object *create(void **table) { Object *o = calloc(1, sizeof(Object)); o->vtable = table; o->refs = 1; return o; }
static HRESULT get_result(Object *self, Object **item) {
    (void)self;
    if (!getenv("STUB_FOLDER")) return E_FAIL;
    *item = create(item_table);
    return S_OK;
}
/* Show, SetFileTypes, SetFileTypeIndex, GetFileTypeIndex, Advise, Unadvise, SetOptions, GetOptions,
   SetDefaultFolder, SetFolder, GetFolder, GetCurrentSelection, SetFileName, GetFileName, SetTitle,
   SetOkButtonLabel, SetFileNameLabel, GetResult. */
static void *dialog_table[] = { query, add_ref, release, show, ok, ok, ok, ok, ok, set_options, get_options,
    ok, ok, ok, ok, ok, ok, set_text, set_text, set_text, get_result };

HRESULT CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **out) {
    (void)clsid; (void)outer; (void)context; (void)iid;
    *out = create(dialog_table);
    return S_OK;
}
