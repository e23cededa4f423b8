/*
 * Stand-in for Windows path handling, which Mono 6 no longer offers (MONO_IOMAP is gone): a preload
 * library that turns '\' into '/' in the path arguments of the C library's file functions Mono
 * calls, so that a path the programs write with backslashes names the folders it means.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <utime.h>

/* The path with slashes, in buf when it held a backslash. */
static const char *slashes(const char *path, char *buf)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= PATH_MAX)
        return path;
    char *out = buf;
    for (; *path; path++)
        *out++ = *path == '\\' ? '/' : *path;
    *out = '\0';
    return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)

#define PATH1(ret, name, decl, call) \
    ret name decl { char b1[PATH_MAX]; REAL(name); path = slashes(path, b1); return real call; }
#define PATH2(ret, name, decl, call) \
    ret name decl { char b1[PATH_MAX], b2[PATH_MAX]; REAL(name); from = slashes(from, b1); to = slashes(to, b2); return real call; }

PATH1(int, access, (const char *path, int mode), (path, mode))
PATH1(int, chdir, (const char *path), (path))
PATH1(int, chmod, (const char *path, mode_t mode), (path, mode))
PATH1(int, stat, (const char *path, struct stat *st), (path, st))
PATH1(int, lstat, (const char *path, struct stat *st), (path, st))
PATH1(int, statfs, (const char *path, struct statfs *st), (path, st))
PATH1(int, statvfs, (const char *path, struct statvfs *st), (path, st))
PATH1(int, rmdir, (const char *path), (path))
PATH1(int, unlink, (const char *path), (path))
PATH1(int, remove, (const char *path), (path))
PATH1(DIR *, opendir, (const char *path), (path))
PATH1(FILE *, fopen, (const char *path, const char *mode), (path, mode))
PATH1(ssize_t, readlink, (const char *restrict path, char *restrict buf, size_t size), (path, buf, size))
PATH1(char *, realpath, (const char *restrict path, char *restrict resolved), (path, resolved))
PATH1(int, utime, (const char *path, const struct utimbuf *times), (path, times))
PATH1(int, utimes, (const char *path, const struct timeval times[2]), (path, times))
PATH1(int, execv, (const char *path, char *const argv[]), (path, argv))
PATH1(int, execvp, (const char *path, char *const argv[]), (path, argv))
PATH1(int, execve, (const char *path, char *const argv[], char *const envp[]), (path, argv, envp))
PATH2(int, rename, (const char *from, const char *to), (from, to))
PATH2(int, link, (const char *from, const char *to), (from, to))
PATH2(int, symlink, (const char *from, const char *to), (from, to))

int open(const char *path, int flags, ...)
{
    char b1[PATH_MAX];
    va_list ap;
    va_start(ap, flags);
    mode_t mode = va_arg(ap, mode_t);
    va_end(ap);
    REAL(open);
    return real(slashes(path, b1), flags, mode);
}

/* Directory.CreateDirectory sees "a\b\c" as one folder, so its missing parents are made here. */
int mkdir(const char *path, mode_t mode)
{
    char b1[PATH_MAX];
    REAL(mkdir);
    const char *fixed = slashes(path, b1);
    int result = real(fixed, mode);
    if (result != 0 && errno == ENOENT && fixed == b1) {
        for (char *p = b1 + 1; *p; p++) {
            if (*p != '/')
                continue;
            *p = '\0';
            if (real(b1, mode) != 0 && errno != EEXIST) {
                *p = '/';
                return -1;
            }
            *p = '/';
        }
        result = real(b1, mode);
    }
    return result;
}
