/* Stand-in for the serial cable's line control: an LD_PRELOAD library that lets Mono's
 * SerialPort open a pseudo-terminal of the socat pair that stands in for the cable. Mono sets
 * DTR and RTS with TIOCMGET/TIOCMBIS/TIOCMBIC, which a pty refuses; for just those requests,
 * when they fail with ENOTTY or EINVAL, it reports success (TIOCMGET giving 0). Every call goes
 * to the real ioctl first, so a real serial port is not touched.
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return ret;
}
