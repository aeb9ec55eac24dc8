/*
 * Stand-in for a serial port's modem lines, loaded with LD_PRELOAD: a pty has no DTR or RTS,
 * so it answers the modem-line ioctls with ENOTTY and Mono's SerialPort.Open fails. Only those
 * four requests are made to succeed, with no line set, when the real call fails with ENOTTY;
 * every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int result = real_ioctl(fd, request, arg);
    int modem_line = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;

    if (result == -1 && errno == ENOTTY && modem_line)
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return result;
}
