/* Stand-in for the Windows API (user32.dll, kernel32.dll) under Mono: only the functions the
   programs call. Process queries do the real work through /proc; the display modes and the
   window drag go to the X server through libX11 (there is no window manager here). */
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2
#define Button1Mask (1 << 8)

/* No Win32 capture to release: the drag below reads the pointer from the X server. */
int ReleaseCapture(void) { return 1; }

/* A left press on a title bar (WM_NCLBUTTONDOWN, HTCAPTION) moves the window with the pointer
   until the left button is up, as Windows' move loop does; other messages give 0. Under Mono the
   window is an X window; the one moved is its ancestor that is a child of the root. */
intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam)
{
    static void *x11;
    void *(*open_display)(const char *);
    int (*close_display)(void *), (*flush)(void *);
    int (*query_tree)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *);
    int (*query_pointer)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned *);
    int (*geometry)(void *, unsigned long, unsigned long *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *);
    int (*move)(void *, unsigned long, int, int);
    int (*release)(void *);
    void *display;
    unsigned long top = (unsigned long)window, root, parent, ignored, *children;
    unsigned count, width, height, border, depth, mask;
    int x, y, start_x, start_y, pointer_x, pointer_y, at_x, at_y, local;
    (void)lparam;
    if (message != WM_NCLBUTTONDOWN || wparam != HTCAPTION)
        return 0;
    if (x11 == NULL && (x11 = dlopen("libX11.so.6", RTLD_NOW)) == NULL)
        return 0;
    open_display = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    close_display = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    flush = (int (*)(void *))dlsym(x11, "XFlush");
    query_tree = (int (*)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *))dlsym(x11, "XQueryTree");
    query_pointer = (int (*)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned *))dlsym(x11, "XQueryPointer");
    geometry = (int (*)(void *, unsigned long, unsigned long *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *))dlsym(x11, "XGetGeometry");
    move = (int (*)(void *, unsigned long, int, int))dlsym(x11, "XMoveWindow");
    release = (int (*)(void *))dlsym(x11, "XFree");
    if ((display = open_display(NULL)) == NULL)
        return 0;
    for (;;)
    {
        children = NULL;
        if (!query_tree(display, top, &root, &parent, &children, &count))
            break;
        if (children != NULL)
            release(children);
        if (parent == root || parent == 0)
            break;
        top = parent;
    }
    if (geometry(display, top, &root, &x, &y, &width, &height, &border, &depth) &&
        query_pointer(display, root, &ignored, &ignored, &start_x, &start_y, &local, &local, &mask))
    {
        at_x = start_x;
        at_y = start_y;
        while (query_pointer(display, root, &ignored, &ignored, &pointer_x, &pointer_y, &local, &local, &mask) &&
               (mask & Button1Mask))
        {
            if (pointer_x != at_x || pointer_y != at_y)
            {
                at_x = pointer_x;
                at_y = pointer_y;
                move(display, top, x + at_x - start_x, y + at_y - start_y);
                flush(display);
            }
            usleep(10000);
        }
        if (pointer_x != at_x || pointer_y != at_y)
            move(display, top, x + pointer_x - start_x, y + pointer_y - start_y);
    }
    close_display(display);
    return 0;
}

/* The DEVMODE layout the programs marshal (ANSI strings). */
typedef struct
{
    char dmDeviceName[32];
    short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    short dmLogPixels;
    int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    int dmPanningWidth, dmPanningHeight;
} DEVMODE;

typedef struct { int width, height, mwidth, mheight; } XRRScreenSize;

/* The display modes of the X screen ($DISPLAY) through XRandR, or its one current size without
   it: mode number n fills the n-th, false past the last. */
int EnumDisplaySettings(const char *device, int mode, DEVMODE *devmode)
{
    static void *x11, *xrandr;
    void *(*open_display)(const char *);
    int (*close_display)(void *);
    int (*screen_of)(void *), (*width_of)(void *, int), (*height_of)(void *, int), (*depth_of)(void *, int);
    XRRScreenSize *(*sizes_of)(void *, int, int *);
    void *display;
    int screen, count = 0, width = 0, height = 0, found = 0;
    (void)device;
    if (x11 == NULL && (x11 = dlopen("libX11.so.6", RTLD_NOW)) == NULL)
        return 0;
    if (xrandr == NULL)
        xrandr = dlopen("libXrandr.so.2", RTLD_NOW);
    open_display = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    close_display = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    screen_of = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    width_of = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
    height_of = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
    depth_of = (int (*)(void *, int))dlsym(x11, "XDefaultDepth");
    sizes_of = xrandr ? (XRRScreenSize *(*)(void *, int, int *))dlsym(xrandr, "XRRSizes") : NULL;
    if (mode < 0 || (display = open_display(NULL)) == NULL)
        return 0;
    screen = screen_of(display);
    XRRScreenSize *sizes = sizes_of ? sizes_of(display, screen, &count) : NULL;
    if (sizes != NULL && count > 0)
    {
        if (mode < count)
        {
            width = sizes[mode].width;
            height = sizes[mode].height;
            found = 1;
        }
    }
    else if (mode == 0)
    {
        width = width_of(display, screen);
        height = height_of(display, screen);
        found = 1;
    }
    if (found)
    {
        memset(devmode, 0, sizeof *devmode);
        devmode->dmSize = (short)sizeof *devmode;
        devmode->dmBitsPerPel = depth_of(display, screen);
        devmode->dmPelsWidth = width;
        devmode->dmPelsHeight = height;
    }
    close_display(display);
    return found;
}

/* A process handle is its pid, kept while /proc has the process. */
intptr_t OpenProcess(int rights, int inherit, int pid)
{
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (intptr_t)pid : 0;
}

int CloseHandle(intptr_t handle) { return handle != 0; }

/* The image path of the process; for a program run by mono, the assembly it runs. */
int QueryFullProcessImageName(intptr_t process, int flags, WCHAR *name, int *size)
{
    char path[64], image[PATH_MAX];
    ssize_t length;
    (void)flags;
    snprintf(path, sizeof path, "/proc/%d/exe", (int)process);
    length = readlink(path, image, sizeof image - 1);
    if (length <= 0)
        return 0;
    image[length] = 0;
    if (strstr(image, "/mono") != NULL)
    {
        /* The managed program is the first argument ending in .exe. */
        char cmdline[PATH_MAX * 2];
        FILE *f;
        size_t n, i = 0;
        snprintf(path, sizeof path, "/proc/%d/cmdline", (int)process);
        f = fopen(path, "rb");
        if (f == NULL)
            return 0;
        n = fread(cmdline, 1, sizeof cmdline - 1, f);
        fclose(f);
        cmdline[n] = 0;
        while (i < n)
        {
            size_t len = strlen(cmdline + i);
            if (len > 4 && strcmp(cmdline + i + len - 4, ".exe") == 0)
            {
                if (realpath(cmdline + i, image) == NULL)
                    snprintf(image, sizeof image, "%s", cmdline + i);
                break;
            }
            i += len + 1;
        }
    }
    length = (ssize_t)strlen(image);
    if (length + 1 > *size)
        return 0;
    for (ssize_t i = 0; i <= length; i++)
        name[i] = (WCHAR)(unsigned char)image[i];
    *size = (int)length;
    return 1;
}
