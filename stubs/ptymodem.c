/* Preload shim, not part of the program: lets Mono open a pseudo-terminal. Opening a port reads
 * and sets the modem lines, and Linux refuses those ioctls on a pty, which has none, with ENOTTY.
 * Where the real TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fails with ENOTTY it succeeds here,
 * TIOCMGET reporting no lines. A pty has no parity either: it drops PARENB and PARODD, and glibc's
 * tcsetattr then fails with EINVAL where nothing else changed; here that succeeds when every other
 * setting took. Every other call is left alone. serial-line.sh builds and preloads it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *wanted)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios now;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    if (real_tcsetattr(fd, actions, wanted) == 0)
        return 0;
    if (errno != EINVAL || tcgetattr(fd, &now) != 0)
        return -1;
    now.c_cflag |= wanted->c_cflag & (PARENB | PARODD);
    if (now.c_iflag != wanted->c_iflag || now.c_oflag != wanted->c_oflag || now.c_cflag != wanted->c_cflag
        || now.c_lflag != wanted->c_lflag || memcmp(now.c_cc, wanted->c_cc, sizeof now.c_cc) != 0
        || cfgetispeed(&now) != cfgetispeed(wanted) || cfgetospeed(&now) != cfgetospeed(wanted)) {
        errno = EINVAL;
        return -1;
    }
    return 0;
}
