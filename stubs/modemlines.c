/* Stand-in for a serial port's modem lines on a pseudo-terminal, loaded with LD_PRELOAD.
 * A pty has no DTR/RTS lines, so the kernel answers TIOCMGET and TIOCMSET (and
 * TIOCMBIS/TIOCMBIC) with ENOTTY, and Mono's SerialPort.Open fails. Under this library
 * those ioctls succeed on a tty that has no modem lines; every other call is unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int saved = errno;
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = saved;
        return 0;
    }
    return rc;
}
