/* Part of the serial-device stand-in (stubs/serial-device.sh): an LD_PRELOAD library that lets the modem-line
 * ioctls TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pseudo-terminal, which refuses them with ENOTTY.
 * Mono's SerialPort.Open sets RTS and DTR with them; a pty has no modem lines, so they read as 0. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
