/* Stand-in for Windows Kernel32.dll: the thread id and a monotonic clock in ns (frequency 1e9). */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

int GetCurrentThreadId(void)
{
    return (int)syscall(SYS_gettid);
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    *count = (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
