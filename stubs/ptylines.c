/*
 * Stand-in for the modem lines (DTR, RTS) of a USB serial adapter, for running the program
 * against the board's stand-in (stubs/device.py) on a pseudo-terminal. Mono's SerialPort.Open
 * sets the modem lines, and a pseudo-terminal answers ENOTTY; preloaded into mono with
 * LD_PRELOAD, this wraps ioctl so that those requests report no lines set and succeed.
 * Every other call goes to libc unchanged.
 * Build: gcc -shared -fPIC -o stubs/ptylines.so stubs/ptylines.c -ldl
 */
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
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	r = real_ioctl(fd, request, arg);
	if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET ||
			request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return r;
}
