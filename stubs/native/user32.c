/* Stand-in for Windows user32.dll. The caller's window stands for the caller's process: IsWindow(h)
 * is true while the process with id h exists. There are no windows to close or enumerate. */
#include <errno.h>
#include <signal.h>
#include <sys/types.h>

int IsWindow(unsigned int h)
{
    if (h == 0 || h > 0x7fffffffu) return 0;
    return kill((pid_t)h, 0) == 0 || errno == EPERM;
}

int CloseWindow(void *h)
{
    (void)h;
    return 0;
}

int EnumThreadWindows(int thread, void *callback, void *param)
{
    (void)thread; (void)callback; (void)param;
    return 0;
}
