/*
 * Stand-in for Windows' kernel32.dll, for running the tests on Linux. It is not part of the app.
 *
 * DuplicateFinder asks GetFileInformationByHandle for each file's identity, so that two names of
 * one file (hard links) count once. Linux has no kernel32, so this file supplies that one function:
 * on Linux a SafeFileHandle holds the file descriptor, and the answer comes from fstat. The test
 * project builds it as kernel32.dll.so in its output folder, where .NET looks for "kernel32.dll".
 */
#include <stdint.h>
#include <sys/stat.h>

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct
{
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t VolumeSerialNumber;
    uint32_t nFileSizeHigh, nFileSizeLow;
    uint32_t nNumberOfLinks;
    uint32_t FileIndexHigh, FileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

/* Seconds and nanoseconds since 1970 as 100-nanosecond ticks since 1601. */
static FILETIME filetime(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FILETIME f = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return f;
}

/* Returns 1 with the struct filled, or 0 when fstat fails. */
int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    info->dwFileAttributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80; /* directory, or normal */
    info->ftCreationTime = filetime(st.st_ctim);
    info->ftLastAccessTime = filetime(st.st_atim);
    info->ftLastWriteTime = filetime(st.st_mtim);
    info->VolumeSerialNumber = (uint32_t)st.st_dev;
    info->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->nFileSizeLow = (uint32_t)st.st_size;
    info->nNumberOfLinks = (uint32_t)st.st_nlink;
    info->FileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->FileIndexLow = (uint32_t)st.st_ino;
    return 1;
}
