/* Stand-in for the line settings that a pseudo-terminal lacks, loaded with LD_PRELOAD into mono
 * so that SerialPort can open the pseudo-terminal that socat links to COM1. A pseudo-terminal
 * has no RTS or DTR lines, so those requests fail with ENOTTY, and no parity, so the C library
 * refuses a setting with parity (EINVAL). Here the line requests succeed, and the settings are
 * applied without parity. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <termios.h>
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

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real)(int, int, const struct termios *);
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int result = real(fd, actions, settings);
    if (result == -1 && errno == EINVAL && (settings->c_cflag & PARENB)) {
        struct termios plain = *settings;
        plain.c_cflag &= ~(PARENB | PARODD);
        result = real(fd, actions, &plain);
    }
    return result;
}
