/*
 * Stand-in for the three user32.dll functions the counter imports (RegisterRawInputDevices,
 * GetRawInputData, DestroyIcon), so that its raw-input listener runs under Mono on X11.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXi -lpthread
 *
 * A thread of its own, on its own display connection, watches XInput2 raw button presses on
 * the root window (every press, whatever has focus, as RIDEV_INPUTSINK does) and posts WM_INPUT
 * to the registered window the way Mono's X11 driver posts messages: a ClientMessage of type
 * _SWF_PostMessageAtom whose data is {hwnd, msg, wParam, lParam}. The lParam, the "raw input
 * handle", carries the report itself: button flags in its low 16 bits, button data above them.
 */
#include <X11/Xlib.h>
#include <X11/extensions/XInput2.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define RIDEV_REMOVE 0x00000001u
#define RID_INPUT 0x10000003u
#define WM_INPUT 0x00FF
#define RAWMOUSE_SIZE 24 /* usFlags, padding, usButtonFlags, usButtonData, 4 more 32-bit fields */

typedef struct {
    uint16_t usUsagePage;
    uint16_t usUsage;
    uint32_t dwFlags;
    void *hwndTarget;
} RAWINPUTDEVICE;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t thread;
static volatile int running;
static volatile long target;

/* X buttons 1 to 9 as Windows' RI_MOUSE_* button flags; 6 and 7 (horizontal wheel) count as none. */
static const uint16_t flags_of_button[10] = { 0, 0x0001, 0x0010, 0x0004, 0x0400, 0x0400, 0, 0, 0x0040, 0x0100 };

static void post_input(Display *dpy, Atom post, int button)
{
    long hwnd = target;
    if (button < 1 || button > 9 || !flags_of_button[button] || !hwnd) return;
    long data = button == 4 ? 120 : button == 5 ? -120 : 0; /* WHEEL_DELTA up or down */
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = post;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = WM_INPUT;
    ev.xclient.data.l[2] = 1; /* RIM_INPUTSINK: the input came while another window had focus */
    ev.xclient.data.l[3] = (long)flags_of_button[button] | ((data & 0xFFFF) << 16);
    XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

static void *watch(void *unused)
{
    (void)unused;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return NULL;
    int opcode, event, error, major = 2, minor = 0;
    if (XQueryExtension(dpy, "XInputExtension", &opcode, &event, &error) &&
        XIQueryVersion(dpy, &major, &minor) == Success) {
        unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
        XISetMask(bits, XI_RawButtonPress);
        XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
        XISelectEvents(dpy, DefaultRootWindow(dpy), &mask, 1);
        XFlush(dpy);
        Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
        while (running) {
            if (!XPending(dpy)) { poll(&fd, 1, 100); continue; }
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.xcookie.type == GenericEvent && ev.xcookie.extension == opcode &&
                XGetEventData(dpy, &ev.xcookie)) {
                if (ev.xcookie.evtype == XI_RawButtonPress)
                    post_input(dpy, post, ((XIRawEvent *)ev.xcookie.data)->detail);
                XFreeEventData(dpy, &ev.xcookie);
            }
        }
    }
    XCloseDisplay(dpy);
    return NULL;
}

int RegisterRawInputDevices(RAWINPUTDEVICE *devices, unsigned count, unsigned size)
{
    if (!devices || count == 0 || size != sizeof(RAWINPUTDEVICE)) return 0;
    pthread_mutex_lock(&lock);
    int ok = 1;
    if (devices[0].dwFlags & RIDEV_REMOVE) {
        if (running) { running = 0; pthread_join(thread, NULL); }
        target = 0;
    } else {
        target = (long)devices[0].hwndTarget;
        if (!running) {
            running = 1;
            if (pthread_create(&thread, NULL, watch, NULL) != 0) running = ok = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned GetRawInputData(void *raw, unsigned command, unsigned char *data, unsigned *size, unsigned header)
{
    unsigned needed = header + RAWMOUSE_SIZE;
    if (command != RID_INPUT || header < 16 || !size) return (unsigned)-1;
    if (!data) { *size = needed; return 0; }
    if (*size < needed) return (unsigned)-1;
    uintptr_t report = (uintptr_t)raw;
    uint16_t flags = (uint16_t)report, button_data = (uint16_t)(report >> 16);
    memset(data, 0, needed);
    /* RAWINPUTHEADER: dwType RIM_TYPEMOUSE (0), dwSize; hDevice and wParam stay zero. */
    memcpy(data + 4, &needed, 4);
    memcpy(data + header + 4, &flags, 2);       /* RAWMOUSE.usButtonFlags */
    memcpy(data + header + 6, &button_data, 2); /* RAWMOUSE.usButtonData */
    return needed;
}

/* Mono owns the icons that System.Drawing hands out, so there is nothing here to free. */
int DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
