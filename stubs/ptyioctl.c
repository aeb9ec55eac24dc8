/*
 * Stand-in for a serial port's modem lines and output queue on a pty, loaded with LD_PRELOAD.
 * A pty has no DTR or RTS, so it answers the modem-line ioctls with ENOTTY and Mono's
 * SerialPort.Open fails: those four requests are made to succeed, with no line set, when the real
 * call fails with ENOTTY. A pty has no output queue of its own either: flushing it
 * (DiscardOutBuffer) would discard what the far end has not read yet, bytes that a real port has
 * already sent, so that flush does nothing on a pty. Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int (*real_ioctl)(int, unsigned long, ...);
static int (*real_tcflush)(int, int);

__attribute__((constructor)) static void find_real_calls(void)
{
    real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
}

static int is_pty(int fd)
{
    int lines;
    return real_ioctl(fd, TIOCMGET, &lines) == -1 && errno == ENOTTY;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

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

int tcflush(int fd, int queue)
{
    if (queue == TCOFLUSH && is_pty(fd))
    {
        return 0;
    }
    return real_tcflush(fd, queue);
}
