/*
 * Stand-in for the two kernel32.dll calls in milaNo.FFT's MKLWrapper static constructor
 * (LoadLibrary, SetDllDirectoryA), for Mono on Linux, where milaNo.FFT.dll.config maps
 * kernel32.dll to this library (libkernel32.so).
 */
#include <stddef.h>
#include <dlfcn.h>
#include <sys/stat.h>

/* Loads the library at the path; NULL when it cannot be loaded, as for a missing file. */
void *LoadLibrary(const char *path)
{
    return path == NULL ? NULL : dlopen(path, RTLD_NOW);
}

/* Succeeds (non-zero) when the path is an existing folder. */
void *SetDllDirectoryA(const char *path)
{
    struct stat info;
    return (void *)(long)(path != NULL && stat(path, &info) == 0 && S_ISDIR(info.st_mode));
}
