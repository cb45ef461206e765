/*
 * Stand-in for Windows' user32.dll under Mono on Linux (built as libuser32.so), over Xlib on
 * $DISPLAY: only the calls that edkoko's WindowFinder makes. A window handle is an X window id;
 * the top-level windows are the children of the root window. Mono passes the strings of
 * CharSet.Auto as UTF-8.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumWindowsProc)(intptr_t hwnd, int lParam);

static Display *display;
static XErrorHandler previous;

/* A window that vanished during a search is an error here, not the end of the process. */
static int on_error(Display *d, XErrorEvent *e)
{
	return d != display && previous ? previous(d, e) : 0;
}

static Display *get_display(void)
{
	if (!display && (display = XOpenDisplay(NULL)))
		previous = XSetErrorHandler(on_error);
	return display;
}

/* The window's name, _NET_WM_NAME (UTF-8) before WM_NAME; free it with XFree. */
static char *window_name(intptr_t hwnd)
{
	Display *d = get_display();
	Atom type;
	int format;
	unsigned long count, after;
	unsigned char *name = NULL;
	if (!d)
		return NULL;
	if (XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
			XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after, &name) == Success && name)
		return (char *)name;
	return XFetchName(d, (Window)hwnd, (char **)&name) ? (char *)name : NULL;
}

static int copy_text(const char *text, char *buffer, int max)
{
	int n = text ? (int)strlen(text) : 0;
	if (max <= 0)
		return 0;
	if (n > max - 1)
		n = max - 1;
	memcpy(buffer, text, n);
	buffer[n] = 0;
	return n;
}

int EnumWindows(EnumWindowsProc callback, int lParam)
{
	Display *d = get_display();
	Window root, parent, *children = NULL;
	unsigned int count, i;
	if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
		return 0;
	for (i = 0; i < count && callback((intptr_t)children[i], lParam); i++)
		;
	if (children)
		XFree(children);
	return 1;
}

unsigned int GetWindowThreadProcessId(intptr_t hwnd, unsigned int *pid)
{
	Display *d = get_display();
	Atom type;
	int format;
	unsigned long count, after;
	unsigned char *data = NULL;
	unsigned int result = 0;
	if (d && XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
			XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data) {
		if (count == 1)
			result = (unsigned int)*(unsigned long *)data;
		XFree(data);
	}
	if (pid)
		*pid = result;
	return result;
}

int GetClassName(intptr_t hwnd, char *buffer, int max)
{
	Display *d = get_display();
	XClassHint hint = { NULL, NULL };
	int n = 0;
	if (d && XGetClassHint(d, (Window)hwnd, &hint)) {
		n = copy_text(hint.res_class, buffer, max);
		XFree(hint.res_name);
		XFree(hint.res_class);
	}
	return n;
}

int GetWindowTextLength(intptr_t hwnd)
{
	char *name = window_name(hwnd);
	int n = name ? (int)strlen(name) : 0;
	if (name)
		XFree(name);
	return n;
}

int GetWindowText(intptr_t hwnd, char *buffer, int max)
{
	char *name = window_name(hwnd);
	int n = copy_text(name, buffer, max);
	if (name)
		XFree(name);
	return n;
}

int BringWindowToTop(intptr_t hwnd)
{
	Display *d = get_display();
	if (!d)
		return 0;
	XRaiseWindow(d, (Window)hwnd);
	XFlush(d);
	return 1;
}
