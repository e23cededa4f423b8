/*
 * Stand-in Windows host: the kernel32, user32, Netapi32 and advapi32 functions the project calls
 * through DllImport, and ole32's CoCreateInstance for the shell link, built as libwinapi.so and
 * mapped with Mono's dllmap (see stubs/windows).
 * Account data come from the state file through "winstate.py" in $WINDOWS_STUBS/bin.
 * The shell link writes the stand-in's own plain link file (Description=, Path=, Arguments= lines),
 * not the Windows .lnk format.
 * Build: gcc -shared -fPIC -o libwinapi.so winapi.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NERR_UserNotFound 2221
#define ERROR_INVALID_LEVEL 124
#define ERROR_LOGON_FAILURE 1326

/* kernel32 GetConsoleWindow: this host has no console window. */
void *GetConsoleWindow(void)
{
    return NULL;
}

/* user32 ShowWindow: no window was visible before. */
int ShowWindow(void *hwnd, int cmdShow)
{
    return 0;
}

/* user32 LASTINPUTINFO */
typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

/* XScreenSaverInfo from the X screen saver extension. */
typedef struct
{
    unsigned long window;
    int state;
    int kind;
    unsigned long til_or_since;
    unsigned long idle;
    unsigned long eventMask;
} XScreenSaverInfo;

/* The tick count Mono's Environment.TickCount reads: the monotonic clock in milliseconds. */
static uint32_t tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* user32 GetLastInputInfo: the last input on the X display ($DISPLAY); FALSE without one. */
int GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (plii == NULL || plii->cbSize != sizeof(LASTINPUTINFO))
        return 0;
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    void *xss = dlopen("libXss.so.1", RTLD_LAZY);
    if (x11 == NULL || xss == NULL)
        return 0;
    void *(*openDisplay)(const char *) = dlsym(x11, "XOpenDisplay");
    unsigned long (*rootWindow)(void *) = dlsym(x11, "XDefaultRootWindow");
    int (*closeDisplay)(void *) = dlsym(x11, "XCloseDisplay");
    int (*xfree)(void *) = dlsym(x11, "XFree");
    XScreenSaverInfo *(*allocInfo)(void) = dlsym(xss, "XScreenSaverAllocInfo");
    int (*queryInfo)(void *, unsigned long, XScreenSaverInfo *) = dlsym(xss, "XScreenSaverQueryInfo");
    if (!openDisplay || !rootWindow || !closeDisplay || !xfree || !allocInfo || !queryInfo)
        return 0;
    void *display = openDisplay(NULL);
    if (display == NULL)
        return 0;
    int ok = 0;
    XScreenSaverInfo *info = allocInfo();
    if (info != NULL && queryInfo(display, rootWindow(display), info))
    {
        plii->dwTime = tick_count() - (uint32_t)info->idle;
        ok = 1;
    }
    if (info != NULL)
        xfree(info);
    closeDisplay(display);
    return ok;
}

/* kernel32 GetWindowsDirectory (CharSet.Auto: UTF-8 under Mono on Linux): the stand-in
   machine's Windows folder, %windir%. */
uint32_t GetWindowsDirectory(char *buffer, uint32_t size)
{
    const char *dir = getenv("windir");
    if (dir == NULL)
        dir = getenv("SystemRoot");
    if (dir == NULL)
        return 0;
    uint32_t length = (uint32_t)strlen(dir);
    if (buffer == NULL || size < length + 1)
        return length + 1;
    memcpy(buffer, dir, length + 1);
    return length;
}

/* Runs "winstate.py <command> <arg> [arg2]" and reads its first line into line. */
static int winstate(const char *command, const char *arg, const char *arg2, char *line, size_t size)
{
    const char *stubs = getenv("WINDOWS_STUBS");
    if (stubs == NULL)
        return 0;
    const char *parts[] = { stubs, arg, arg2 };
    char quoted[3][1024];
    for (int i = 0; i < 3; i++)
    {
        /* single-quoted for sh, each ' written as '\'' */
        char *q = quoted[i];
        char *end = quoted[i] + sizeof(quoted[i]) - 6;
        *q++ = '\'';
        for (const char *s = parts[i] ? parts[i] : ""; *s && q < end; s++)
        {
            if (*s == '\'')
            {
                memcpy(q, "'\\''", 4);
                q += 4;
            }
            else
                *q++ = *s;
        }
        *q++ = '\'';
        *q = 0;
    }
    char cmd[4096];
    snprintf(cmd, sizeof(cmd), "%s/bin/winstate.py %s %s %s", quoted[0], command, quoted[1], arg2 ? quoted[2] : "");
    FILE *p = popen(cmd, "r");
    if (p == NULL)
        return 0;
    int got = fgets(line, (int)size, p) != NULL;
    pclose(p);
    return got;
}

/* UTF-16 (Mono's LPWStr) to UTF-8, for the BMP. */
static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint16_t c = *in;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Netapi32 USER_INFO_4, field for field as the caller's struct. */
typedef struct
{
    uint16_t *usri4_name;
    uint16_t *usri4_password;
    uint32_t usri4_password_age;
    uint32_t usri4_priv;
    uint16_t *usri4_home_dir;
    uint16_t *usri4_comment;
    uint32_t usri4_flags;
    uint16_t *usri4_script_path;
    uint32_t usri4_auth_flags;
    uint16_t *usri4_full_name;
    uint16_t *usri4_usr_comment;
    uint16_t *usri4_parms;
    uint16_t *usri4_workstations;
    uint32_t usri4_last_logon;
    uint32_t usri4_last_logoff;
    uint32_t usri4_acct_expires;
    uint32_t usri4_max_storage;
    uint32_t usri4_units_per_week;
    void *usri4_logon_hours;
    uint32_t usri4_bad_pw_count;
    uint32_t usri4_num_logons;
    uint16_t *usri4_logon_server;
    uint32_t usri4_country_code;
    uint32_t usri4_code_page;
    void *usri4_user_sid;
    uint32_t usri4_primary_group_id;
    uint16_t *usri4_profile;
    uint16_t *usri4_home_dir_drive;
    uint32_t usri4_password_expired;
} USER_INFO_4;

/* Netapi32 NetUserGetInfo (Unicode), level 4: the account's name and bad-password count. */
uint32_t NetUserGetInfo(const uint16_t *serverName, const uint16_t *userName, uint32_t level, void **bufPtr)
{
    char name[512], line[256];
    unsigned hasPassword, badCount;
    if (level != 4)
        return ERROR_INVALID_LEVEL;
    utf16_to_utf8(userName, name, sizeof(name));
    if (!winstate("account", name, NULL, line, sizeof(line)) || sscanf(line, "%u %u", &hasPassword, &badCount) != 2)
        return NERR_UserNotFound;
    size_t chars = 0;
    while (userName[chars])
        chars++;
    USER_INFO_4 *info = calloc(1, sizeof(USER_INFO_4) + (chars + 1) * sizeof(uint16_t));
    info->usri4_name = (uint16_t *)(info + 1);
    memcpy(info->usri4_name, userName, (chars + 1) * sizeof(uint16_t));
    info->usri4_bad_pw_count = badCount;
    *bufPtr = info;
    return 0;
}

/* advapi32 LogonUser (ANSI: UTF-8 under Mono): succeeds when the password is the account's;
   otherwise FALSE with last error ERROR_LOGON_FAILURE, which Mono reads from errno. */
int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    char line[64];
    int ok = user != NULL && winstate("logon", user, password ? password : "", line, sizeof(line)) && line[0] == '1';
    *token = ok ? (void *)1 : NULL;
    errno = ok ? 0 : ERROR_LOGON_FAILURE;
    return ok;
}

/* ole32: the shell link (CLSID_ShellLink), one object with IShellLinkW and IPersistFile. */
typedef struct
{
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} GUID;

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_FAIL ((int32_t)0x80004005)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct
{
    void **shellLink; /* IShellLinkW's vtable */
    void **persistFile; /* IPersistFile's vtable */
    uint32_t refs;
    char description[1024], path[1024], arguments[1024];
} ShellLinkObject;

static void *shellLinkVtbl[21];

/* The object behind either interface pointer. */
static ShellLinkObject *link_of(void *self)
{
    void ***itf = self;
    return (ShellLinkObject *)(*itf == shellLinkVtbl ? itf : itf - 1);
}

static int32_t link_QueryInterface(void *self, const GUID *iid, void **out)
{
    ShellLinkObject *link = link_of(self);
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *out = &link->shellLink;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
        *out = &link->persistFile;
    else
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    link->refs++;
    return S_OK;
}

static uint32_t link_AddRef(void *self)
{
    return ++link_of(self)->refs;
}

static uint32_t link_Release(void *self)
{
    ShellLinkObject *link = link_of(self);
    uint32_t refs = --link->refs;
    if (refs == 0)
        free(link);
    return refs;
}

static int32_t link_NotImplemented(void)
{
    return E_NOTIMPL;
}

static int32_t link_SetDescription(void *self, const uint16_t *name)
{
    utf16_to_utf8(name, link_of(self)->description, sizeof(link_of(self)->description));
    return S_OK;
}

static int32_t link_SetArguments(void *self, const uint16_t *args)
{
    utf16_to_utf8(args, link_of(self)->arguments, sizeof(link_of(self)->arguments));
    return S_OK;
}

static int32_t link_SetPath(void *self, const uint16_t *file)
{
    utf16_to_utf8(file, link_of(self)->path, sizeof(link_of(self)->path));
    return S_OK;
}

/* IPersistFile Save: the path as Mono's file calls take it, relative to the working folder when it
   does not begin with '/' ('\' becomes '/' in fopen, stubs/native/winpaths.c). */
static int32_t link_Save(void *self, const uint16_t *fileName, int remember)
{
    ShellLinkObject *link = link_of(self);
    char name[4096], path[4100];
    utf16_to_utf8(fileName, name, sizeof(name));
    snprintf(path, sizeof(path), "%s%s", name[0] == '/' ? "" : "./", name);
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return E_FAIL;
    fprintf(f, "Description=%s\nPath=%s\nArguments=%s\n", link->description, link->path, link->arguments);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}

#define NOTIMPL (void *)link_NotImplemented
/* IUnknown, then IShellLinkW's slots in ShellLink.cs's order: GetPath … Resolve, SetPath. */
static void *shellLinkVtbl[21] = { link_QueryInterface, link_AddRef, link_Release,
    NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, link_SetDescription, NOTIMPL, NOTIMPL, NOTIMPL, link_SetArguments,
    NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, NOTIMPL, link_SetPath };
/* IUnknown, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persistFileVtbl[] = { link_QueryInterface, link_AddRef, link_Release,
    NOTIMPL, NOTIMPL, NOTIMPL, link_Save, NOTIMPL, NOTIMPL };

/* ole32 CoCreateInstance: only the shell link is a registered class here. */
int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID)))
        return REGDB_E_CLASSNOTREG;
    ShellLinkObject *link = calloc(1, sizeof(ShellLinkObject));
    link->shellLink = shellLinkVtbl;
    link->persistFile = persistFileVtbl;
    int32_t hr = link_QueryInterface(&link->shellLink, iid, out);
    if (hr != S_OK)
        free(link);
    return hr;
}
