/* Stand-in for a serial port's modem lines, for Mono on Linux.
 * Preloaded with LD_PRELOAD (see stubs/serial-line). A pseudo-terminal has no modem lines, so
 * Linux answers TIOCMGET and TIOCMSET on it with ENOTTY and Mono's SerialPort.Open fails. Where
 * the real call fails that way, this ioctl answers as a port with no lines set; every other call
 * is passed through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
