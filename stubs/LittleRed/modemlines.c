/* Part of the LittleRed stand-in. Preloaded (LD_PRELOAD) into the process that opens the stand-in's
 * pseudo-terminal with Mono's SerialPort, which always sets DTR and RTS: a pty refuses the modem-line
 * ioctls ("Inappropriate ioctl for device"). When the tty refuses them, this answers them as a line with
 * no modem signals; every other ioctl, and every tty that takes them, goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
