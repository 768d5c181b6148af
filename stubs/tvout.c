/* Stand-in for the vendor's TvOut.dll of the Quanotra terminal: the TV-out customer screen,
   video playback, the customer display's image packing, the printer's page printing, the
   download message queue and CPU pinning. Not vendor code: images go to PNG files in the
   device folder, the rest to stubs.log. Contract: ../shared/STANDINS.md. */
#define _GNU_SOURCE
#include "stubs.h"
#include <dirent.h>
#include <sched.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

uint32_t InitTvOut(void)
{
    char p[4096];
    if (!stub_path(p, sizeof p, ""))
        return 1;
    stub_log("InitTvOut");
    return 0;
}

void DeInit(void) { stub_log("DeInit"); }

BOOL DrawImage(void *hbm, int x, int y, int w, int h, int sx, int sy, int mode)
{
    BOOL ok = stub_save_png(hbm, "TVOUT.png");
    stub_log("DrawImage %d %d %d %d 0x%02X", x, y, w, h, mode);
    return ok;
}

void SetVideoWindow(intptr_t hwnd, BOOL big, int x, int y, int w, int h)
{
    stub_log("SetVideoWindow %ld %s %d %d %d %d", (long)hwnd, big ? "big" : "small", x, y, w, h);
}

static int playing;

intptr_t PlayVideo(const char *fn)
{
    static intptr_t next = 0x100;
    char p[4096];
    size_t i;
    struct stat st;
    snprintf(p, sizeof p, "%s", fn ? fn : "");
    for (i = 0; p[i]; i++)
        if (p[i] == '\\')
            p[i] = '/';
    stub_log("PlayVideo %s", p);
    playing = stat(p, &st) == 0 && S_ISREG(st.st_mode);
    return playing ? ++next : 0;
}

void WaitForPlay(void)
{
    if (playing)
        usleep(300000);
    playing = 0;
}

BOOL InitIEDownLoadMsgQ(void) { return TRUE; }

void *GetIEDownLoadMsgQ(void)
{
    static uint16_t w[1024];
    char line[1024];
    size_t i;
    if (!stub_take_line("IE.in", line, sizeof line))
        return NULL;
    for (i = 0; line[i] && i < 1023; i++)
        w[i] = (unsigned char)line[i];
    w[i] = 0;
    return w;
}

BOOL CLCDImage(void *hbm, int w, int h, uint8_t *buf)
{
    int (*pixel)(void *, int, int, uint32_t *) = stub_gdip("GdipBitmapGetPixel");
    int x, y, stride = (w + 7) / 8;
    uint32_t c;
    if (!hbm || !pixel || !buf)
        return FALSE;
    memset(buf, 0, (size_t)stride * h);
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++)
            if (pixel(hbm, x, y, &c) == 0 && ((c >> 16 & 0xFF) * 30 + (c >> 8 & 0xFF) * 59 + (c & 0xFF) * 11) / 100 < 128)
                buf[y * stride + x / 8] |= 0x80 >> (x % 8);
    stub_save_png(hbm, "SLD1.png");
    return TRUE;
}

BOOL InitPrinter(uint32_t handle, int width)
{
    char p[4096];
    if (!stub_path(p, sizeof p, ""))
        return FALSE;
    stub_log("InitPrinter %d", width);
    return TRUE;
}

BOOL PrintImage(void *hbm, int w, int h)
{
    int (*clone)(int, int, int, int, int, void *, void **) = stub_gdip("GdipCloneBitmapAreaI");
    int (*format)(void *, int *) = stub_gdip("GdipGetImagePixelFormat");
    int (*dispose)(void *) = stub_gdip("GdipDisposeImage");
    void *page = NULL;
    int f = 0, ok;
    if (!hbm || !clone || !format || format(hbm, &f) != 0 || clone(0, 0, w, h, f, hbm, &page) != 0)
        return FALSE;
    ok = stub_save_png(page, "PNT1.png");
    dispose(page);
    stub_log("PrintImage %d %d", w, h);
    stub_printer_busy(200 + h / 2);
    return ok;
}

int GetCPUs(void) { return (int)sysconf(_SC_NPROCESSORS_ONLN); }

static __thread int thread_cpu;
static int process_cpu;

static void pin(pid_t tid, int n)
{
    cpu_set_t set;
    CPU_ZERO(&set);
    CPU_SET((n - 1 + GetCPUs() * 64) % GetCPUs(), &set);
    sched_setaffinity(tid, sizeof set, &set);
}

void SetThreadCPU(int n)
{
    pin(0, n);
    thread_cpu = n;
    stub_log("SetThreadCPU %d", n);
}

int GetThreadCPU(void) { return thread_cpu; }

void SetProcessCPU(int n)
{
    DIR *d = opendir("/proc/self/task");
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL)
        if (e->d_name[0] != '.')
            pin(atoi(e->d_name), n);
    if (d)
        closedir(d);
    process_cpu = n;
    stub_log("SetProcessCPU %d", n);
}

int GetProcessCPU(void) { return process_cpu; }

void DebugMsg(const char *msg) { stub_log("DebugMsg %s", msg ? msg : ""); }
