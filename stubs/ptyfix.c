/* Stand-in for the modem-control lines of a serial port. A pseudo-terminal has no RTS or DTR,
 * so Mono's SerialPort.Open fails on it with "Inappropriate ioctl for device". Loaded with
 * LD_PRELOAD, this lets those line requests succeed where the real call fails with ENOTTY,
 * so the program can open the pseudo-terminal that socat links to COM1. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
            || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
