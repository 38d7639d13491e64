/* Stand-in tooling (not product code): LD_PRELOAD shim that lets System.IO.Ports drive a
 * pseudo-terminal shown as a serial port. A pty has no modem-control lines, so the real ioctl
 * fails with ENOTTY for TIOCMBIS/TIOCMBIC/TIOCMSET/TIOCMGET (DtrEnable/RtsEnable on open); the
 * shim then keeps the line states itself and reports success. Other requests pass through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return result;
    switch (request)
    {
    case TIOCMBIS: modem_lines |= *arg; return 0;
    case TIOCMBIC: modem_lines &= ~*arg; return 0;
    case TIOCMSET: modem_lines = *arg; return 0;
    case TIOCMGET: *arg = modem_lines; return 0;
    }
    return result;
}
