/* Stand-in for coredll.dll, the Pocket PC system library that RegReader calls; Mono loads it as
 * libcoredll.so from beside Cortex.exe. This machine keeps no device owner, so the registry calls
 * find no value and the program runs unregistered (demo mode). CreateProcess starts the named
 * program, looked up beside this library, with the command line as its one argument. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2

int RegCreateKeyExW(int key, void *subKey, int reserved, void *cls, int options, int sam,
                    int security, int *result, int *disposition)
{
    *result = 0;
    return ERROR_FILE_NOT_FOUND;
}

int RegQueryValueExW(int key, void *name, int reserved, int *type, void *data, int *size)
{
    *size = 0;
    return ERROR_FILE_NOT_FOUND;
}

int RegCloseKey(int key)
{
    return 0;
}

int CreateProcess(const char *image, const char *cmdLine, void *pa, void *ta, int inherit,
                  int flags, void *env, void *dir, void *si, void *pi)
{
    Dl_info info;
    char lib[PATH_MAX], path[PATH_MAX];
    pid_t pid;

    if (!dladdr((void *)CreateProcess, &info))
        return 0;
    strncpy(lib, info.dli_fname, sizeof lib - 1);
    lib[sizeof lib - 1] = 0;
    snprintf(path, sizeof path, "%s/%s", dirname(lib), image);
    /* The grandchild runs the program, so nothing is left to reap. */
    pid = fork();
    if (pid == 0) {
        if (fork() == 0) {
            execl(path, path, cmdLine, (char *)NULL);
            _exit(127);
        }
        _exit(0);
    }
    if (pid < 0)
        return 0;
    waitpid(pid, NULL, 0);
    return 1;
}
