/* Test shim, not part of the program: lets Mono's SerialPort open a pseudo-terminal.
   Mono sets the modem lines (DTR/RTS) with ioctls that a pty refuses with ENOTTY; this
   wraps ioctl so that those calls answer 0 (no lines set) there.
   Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl; load with LD_PRELOAD. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    va_list list;
    va_start(list, request);
    void *arg = va_arg(list, void *);
    va_end(list);
    static int (*real)(int, unsigned long, void *);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
