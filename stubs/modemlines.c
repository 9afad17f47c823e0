/* Stand-in for a UART's modem lines (DTR, RTS, CTS, ...). A pty made by socat has none, and Mono cannot
 * open a COM port whose lines it cannot set. Built as a library for LD_PRELOAD: TIOCMGET, TIOCMSET, TIOCMBIS
 * and TIOCMBIC that fail with ENOTTY or EINVAL succeed instead; TIOCMGET then reports the lines last set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int ret = real_ioctl(fd, request, arg);
	if (ret < 0 && (errno == ENOTTY || errno == EINVAL)
	    && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		int *bits = arg;
		if (request == TIOCMGET)
			*bits = lines;
		else if (request == TIOCMSET)
			lines = *bits;
		else if (request == TIOCMBIS)
			lines |= *bits;
		else
			lines &= ~*bits;
		return 0;
	}
	return ret;
}
