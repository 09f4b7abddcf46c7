/*
 * Stand-in shim for running Mono's SerialPort on a pty (the virtual serial cable). Mono always sets
 * DTR when it opens a port, and a pty has no modem lines, so TIOCMGET and TIOCMSET fail with ENOTTY
 * and Open throws. Loaded with LD_PRELOAD, this turns that one failure into success.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }

    result = realIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        errno = 0;
        return 0;
    }
    return result;
}
