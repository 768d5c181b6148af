/* Stand-in for the Windows CE kernel (coredll.dll) and the terminal's device drivers it opens
   by name (BUZ1: MAG1: HDQ1: PKD1: CAT1: SLD1: PNT1: TCH2: RID1: SAM<n>:). Not the real kernel:
   each device is a set of files in the folder named by QUANOTRA_DEVICES.
   Contract: ../shared/STANDINS.md. */
#define _GNU_SOURCE
#include "stubs.h"
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* ---- the device folder ---- */

int stub_path(char *out, size_t n, const char *file)
{
    const char *dir = getenv("QUANOTRA_DEVICES");
    struct stat st;
    if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(out, n, "%s/%s", dir, file);
    return 1;
}

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void stub_log(const char *fmt, ...)
{
    char p[4096];
    va_list ap;
    FILE *f;
    if (!stub_path(p, sizeof p, "stubs.log"))
        return;
    pthread_mutex_lock(&lock);
    if ((f = fopen(p, "a")) != NULL) {
        va_start(ap, fmt);
        vfprintf(f, fmt, ap);
        va_end(ap);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

char *stub_read(const char *file, size_t *len)
{
    char p[4096];
    FILE *f;
    char *d;
    long n;
    if (!stub_path(p, sizeof p, file) || (f = fopen(p, "rb")) == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    d = malloc(n + 1);
    n = (long)fread(d, 1, n, f);
    d[n] = 0;
    fclose(f);
    if (len)
        *len = n;
    return d;
}

static void append(const char *file, const void *buf, size_t len)
{
    char p[4096];
    FILE *f;
    if (!stub_path(p, sizeof p, file))
        return;
    pthread_mutex_lock(&lock);
    if ((f = fopen(p, "ab")) != NULL) {
        fwrite(buf, 1, len, f);
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
}

int stub_take_line(const char *file, char *line, size_t n)
{
    char p[4096];
    size_t len, k;
    char *d, *nl;
    FILE *f;
    int got = 0;
    pthread_mutex_lock(&lock);
    d = stub_read(file, &len);
    if (d && len > 0 && stub_path(p, sizeof p, file)) {
        nl = memchr(d, '\n', len);
        k = nl ? (size_t)(nl - d) : len;
        if (nl || k > 0) {
            snprintf(line, n, "%.*s", (int)k, d);
            if (k > 0 && line[strlen(line) - 1] == '\r')
                line[strlen(line) - 1] = 0;
            k = nl ? k + 1 : k;
            if (k >= len)
                unlink(p);
            else if ((f = fopen(p, "wb")) != NULL) {
                fwrite(d + k, 1, len - k, f);
                fclose(f);
            }
            got = 1;
        }
    }
    free(d);
    pthread_mutex_unlock(&lock);
    return got;
}

/* ---- images (libgdiplus, as Mono's Bitmap.GetHbitmap hands them over) ---- */

void *stub_gdip(const char *sym)
{
    static void *lib;
    void *f = dlsym(RTLD_DEFAULT, sym);
    if (f)
        return f;
    if (!lib)
        lib = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    if (!lib)
        lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return lib ? dlsym(lib, sym) : NULL;
}

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } clsid_t;

int stub_save_png(void *image, const char *file)
{
    static const clsid_t png = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
    int (*save)(void *, const uint16_t *, const clsid_t *, const void *) = stub_gdip("GdipSaveImageToFile");
    char p[4096], tmp[4110];
    uint16_t w[4110];
    size_t i;
    if (!image || !save || !stub_path(p, sizeof p, file))
        return 0;
    snprintf(tmp, sizeof tmp, "%s.tmp", p);   /* written whole, then put in place: a reader never sees half */
    for (i = 0; tmp[i] && i < 4109; i++)
        w[i] = (unsigned char)tmp[i];
    w[i] = 0;
    return save(image, w, &png, NULL) == 0 && rename(tmp, p) == 0;
}

BOOL DeleteObject(void *h)
{
    int (*dispose)(void *) = stub_gdip("GdipDisposeImage");
    if (!h || !dispose)
        return FALSE;
    return dispose(h) == 0;
}

/* ---- handles ---- */

#define MAXH 1024
typedef struct {
    int used, closed;
    char name[32];     /* device name without the colon, e.g. PNT1 */
    int contrast;
} handle_t;
static handle_t handles[MAXH + 1];

static handle_t *get(intptr_t h)
{
    if (h < 1 || h > MAXH || !handles[h].used || handles[h].closed)
        return NULL;
    return &handles[h];
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Waits for a line of NAME.in; 0 once the handle is closed. */
static int wait_line(intptr_t h, char *line, size_t n)
{
    char file[64];
    for (;;) {
        handle_t *d = get(h);
        if (!d)
            return 0;
        snprintf(file, sizeof file, "%s.in", d->name);
        if (stub_take_line(file, line, n))
            return 1;
        usleep(10000);
    }
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t sec,
                    uint32_t disp, uint32_t flags, int tmpl)
{
    char p[4096];
    size_t n = name ? strlen(name) : 0;
    intptr_t h;
    if (!stub_path(p, sizeof p, "") || n < 2 || n > 31 || name[n - 1] != ':')
        return -1;
    static intptr_t last;
    int tries;
    pthread_mutex_lock(&lock);
    /* a closed handle's number is given out again only after all the others */
    for (tries = 0, h = last % MAXH + 1; tries < MAXH; tries++, h = h % MAXH + 1)
        if (!handles[h].used || handles[h].closed) {
            memset(&handles[h], 0, sizeof handles[h]);
            handles[h].used = 1;
            memcpy(handles[h].name, name, n - 1);
            if (!strncmp(name, "SAM", 3))
                sam_open(handles[h].name);
            last = h;
            break;
        }
    pthread_mutex_unlock(&lock);
    return tries < MAXH ? h : -1;
}

BOOL CloseHandle(intptr_t h)
{
    handle_t *d = get(h);
    if (!d)
        return FALSE;
    d->closed = 1;
    return TRUE;
}

static int is(handle_t *d, const char *name) { return strcmp(d->name, name) == 0; }

static void put32(uint8_t *b, uint32_t v) { b[0] = v; b[1] = v >> 8; b[2] = v >> 16; b[3] = v >> 24; }

int stub_hex(const char *s, uint8_t *out, int max)
{
    int n = 0;
    unsigned v;
    while (*s && n < max) {
        while (*s == ' ' || *s == '\r' || *s == '\n' || *s == '\t')
            s++;
        if (!*s || sscanf(s, "%2x", &v) != 1)
            break;
        out[n++] = (uint8_t)v;
        s += 2;
    }
    return n;
}

BOOL ReadFile(intptr_t h, uint8_t *buf, int len, int *read, int overlap)
{
    handle_t *d = get(h);
    char *s, *t[3];
    size_t n;
    int i, l;
    *read = 0;
    if (!d)
        return FALSE;
    if (is(d, "MAG1")) {
        char p[4096];
        if ((s = stub_read("MAG1.in", &n)) == NULL)
            return TRUE;
        stub_path(p, sizeof p, "MAG1.in");
        unlink(p);
        static const int at[3] = { 12, 140, 240 };
        memset(buf, 0, len);
        t[0] = s;
        t[1] = strchr(t[0], '\n') ? strchr(t[0], '\n') + 1 : s + n;
        t[2] = strchr(t[1], '\n') ? strchr(t[1], '\n') + 1 : s + n;
        for (i = 0; i < 3; i++) {
            l = (int)strcspn(t[i], "\r\n");
            if (at[i] + l > len)
                l = len - at[i] > 0 ? len - at[i] : 0;
            if (len >= 12)
                put32(buf + 4 * i, l);
            memcpy(buf + at[i], t[i], l);
        }
        free(s);
        *read = len;
    } else if (is(d, "HDQ1")) {
        uint8_t key[8];
        memset(key, 0xFF, 8);
        if ((s = stub_read("HDQ1.in", NULL)) != NULL) {
            stub_hex(s, key, 8);
            free(s);
        }
        for (i = 1; i < len && i < 9; i++)
            buf[i] = key[i - 1];
        *read = len < 9 ? len : 9;
    } else if (!strncmp(d->name, "SAM", 3)) {
        *read = sam_read(d->name, buf, len);
    }
    return TRUE;
}

BOOL WriteFile(intptr_t h, const uint8_t *buf, int len, int *written, int overlap)
{
    handle_t *d = get(h);
    char file[64];
    *written = 0;
    if (!d)
        return FALSE;
    if (!strncmp(d->name, "SAM", 3))
        sam_write(d->name, buf, len);
    else {
        snprintf(file, sizeof file, "%s.out", d->name);
        append(file, buf, len);
    }
    *written = len;
    return TRUE;
}

/* ---- PNT1: ---- */

static long long printer_busy_until;
void stub_printer_busy(int ms) { printer_busy_until = now_ms() + ms; }

static int printer(int code, uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    uint8_t *b = out && outsize > 0 ? out : in;
    char p[4096];
    char *s;
    int w = 384;
    switch (code) {
    case 4: /* GETDOTWIDTH */
        if (!out || outsize < 4)
            return FALSE;
        if ((s = stub_read("PNT1.in", NULL)) != NULL) {
            w = atoi(s);
            free(s);
        }
        put32(out, w);
        *ret = 4;
        return TRUE;
    case 7: /* GETSTATUS */
        if (!b)
            return FALSE;
        b[0] = now_ms() < printer_busy_until ? 1 : 0;
        *ret = 1;
        return TRUE;
    case 12: /* PAPER_STATUS */
        if (!b)
            return FALSE;
        b[0] = stub_path(p, sizeof p, "PNT1.paperout") && access(p, F_OK) == 0;
        *ret = 1;
        return TRUE;
    case 1: /* FEED */
        stub_log("PNT1 FEED %d", in && insize >= 4 ? (int)(in[0] | in[1] << 8 | in[2] << 16 | (uint32_t)in[3] << 24) : 0);
        return TRUE;
    case 9: /* SETAREACONSTRAST */
        stub_log("PNT1 SETAREACONSTRAST %d", in && insize >= 4 ? (int)(in[0] | in[1] << 8 | in[2] << 16 | (uint32_t)in[3] << 24) : 0);
        return TRUE;
    }
    return FALSE;
}

/* ---- TCH2: ---- */

static int touch(intptr_t h, int code, uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    char line[256], fl[128];
    int max, n = 0, id, x, y, f;
    char *tok, *sv;
    switch (code) {
    case 0x1180018: /* ENABLE_TOUCHPANEL */
    case 0x118001C: /* DISABLE_TOUCHPANEL */
        return TRUE;
    case 0x1180004: /* GET_TOUCH_PROPS */
        if (!out || outsize < 52)
            return FALSE;
        memset(out, 0, 52);
        put32(out + 24, 10000);
        put32(out + 32, 10000);
        put32(out + 36, 3);   /* TOUCHTYPE_MULTITOUCH */
        put32(out + 44, 5);   /* maxSimultaneousSamples */
        *ret = 52;
        return TRUE;
    case 0x1180020: /* GET_SAMPLES */
        max = in && insize >= 4 ? (int)(in[0] | in[1] << 8) : 5;
        if (max > outsize / 44)
            max = outsize / 44;
        if (max < 1 || !wait_line(h, line, sizeof line))
            return FALSE;
        do {
            fl[0] = 0;
            if (sscanf(line, "%d %d %d %127s", &id, &x, &y, fl) < 3)
                continue;
            f = 0;
            for (tok = strtok_r(fl, "|", &sv); tok; tok = strtok_r(NULL, "|", &sv))
                f |= !strcmp(tok, "MOVE") ? 1 : !strcmp(tok, "DOWN") ? 2 : !strcmp(tok, "UP") ? 4 : !strcmp(tok, "PRIMARY") ? 0x10 : 0;
            memset(out + 44 * n, 0, 44);
            put32(out + 44 * n, x);
            put32(out + 44 * n + 4, y);
            put32(out + 44 * n + 12, id);
            put32(out + 44 * n + 16, f);
            n++;
        } while (n < max && stub_take_line("TCH2.in", line, sizeof line));
        *ret = n;
        return TRUE;
    }
    return FALSE;
}

/* ---- PKD1: power and drawer ---- */

static int read_long(const char *path, long *v)
{
    FILE *f = fopen(path, "r");
    int ok;
    if (!f)
        return 0;
    ok = fscanf(f, "%ld", v) == 1;
    fclose(f);
    return ok;
}

static int cpu_times(unsigned long long *idle, unsigned long long *total)
{
    unsigned long long v[8] = { 0 };
    FILE *f = fopen("/proc/stat", "r");
    int i, n;
    if (!f)
        return 0;
    n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4)
        return 0;
    *idle = v[3] + v[4];
    for (*total = 0, i = 0; i < 8; i++)
        *total += v[i];
    return 1;
}

static int power(intptr_t h, int code, uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    char line[64], *s;
    long v;
    double mhz = 0;
    unsigned long long i0, t0, i1, t1;
    int i;
    switch (code) {
    case 0x01: /* OPEN_DRAWER */
        stub_log("PKD1 OPEN_DRAWER %c", in && insize > 0 ? in[0] : '?');
        return TRUE;
    case 0x02: /* MONITOR_POWER */
        if (!out || outsize < 1 || !wait_line(h, line, sizeof line))
            return FALSE;
        out[0] = (uint8_t)atoi(line);
        *ret = 1;
        return TRUE;
    case 0x03: /* GET_PRODUCT_ID */
        if (!out || outsize < 13 || (s = stub_read("PKD1.id", NULL)) == NULL)
            return FALSE;
        i = stub_hex(s, out, 13);
        free(s);
        if (i != 13)
            return FALSE;
        *ret = 13;
        return TRUE;
    case 0x64: /* GET_CPU_TEMP */
        for (i = 0; i < 16; i++) {
            snprintf(line, sizeof line, "/sys/class/thermal/thermal_zone%d/temp", i);
            if (read_long(line, &v) && out && outsize >= 1) {
                out[0] = (uint8_t)(v / 1000);
                *ret = 1;
                return TRUE;
            }
        }
        return FALSE;
    case 0x65: /* GET_CPU_SPEED */
        if (read_long("/sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq", &v))
            mhz = v / 1000.0;
        else {
            FILE *f = fopen("/proc/cpuinfo", "r");
            char l[256];
            while (f && fgets(l, sizeof l, f))
                if (sscanf(l, "cpu MHz : %lf", &mhz) == 1)
                    break;
            if (f)
                fclose(f);
        }
        if (mhz <= 0 || !out || outsize < 4)
            return FALSE;
        put32(out, (uint32_t)(mhz + 0.5));
        *ret = 4;
        return TRUE;
    case 0x66: /* GET_CPU_IDLE */
        if (!out || outsize < 4 || !cpu_times(&i0, &t0))
            return FALSE;
        usleep(100000);
        if (!cpu_times(&i1, &t1))
            return FALSE;
        put32(out, t1 > t0 ? (uint32_t)(100 * (i1 - i0) / (t1 - t0)) : 100);
        *ret = 4;
        return TRUE;
    case 0x09: stub_log("PKD1 SET_GPRS_POWER_CONTROL %d", in && insize > 0 ? in[0] : -1); return TRUE;
    case 0x0A: stub_log("PKD1 SET_M3_UPS_MODE %d", in && insize > 0 ? in[0] : -1); return TRUE;
    case 0x52: stub_log("PKD1 SET_WAIT_TO_D3 %d", in && insize > 0 ? in[0] : -1); return TRUE;
    case 0x53: stub_log("PKD1 WAIT_TO_D3"); return TRUE;
    }
    return FALSE;
}

/* ---- CAT1: caller ID ---- */

static int telcat(intptr_t h, int code, uint8_t *out, int outsize, int *ret)
{
    char line[128], num[64];
    int ln;
    if (code == 0x1E0404) { /* GET_RCV_PACKET_LEN */
        if (!out || outsize < 4)
            return FALSE;
        put32(out, 32);
        *ret = 4;
        return TRUE;
    }
    if (code != 0x1E0400 || !out || outsize < 32) /* READ_DATA */
        return FALSE;
    for (;;) {
        if (!wait_line(h, line, sizeof line))
            return FALSE;
        memset(out, 0, outsize);
        if (sscanf(line, "RING %d", &ln) == 1) {
            out[1] = 0xA1;
            out[3] = '0' + ln;
            out[4] = 'R';
            *ret = 5;
            return TRUE;
        }
        if (sscanf(line, "CALL %d %27s", &ln, num) == 2) {
            out[1] = 0xA0;
            out[3] = '0' + ln;
            memcpy(out + 4, num, strlen(num));
            out[4 + strlen(num)] = 0x0D;
            *ret = 32;
            return TRUE;
        }
    }
}

/* ---- SLD1: customer display ---- */

static int display(handle_t *d, int code, uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    int cols = 144, rows = 32, v;
    char *s;
    switch (code) {
    case 0: /* GETDOTROW */
    case 1: /* GETDOTCOL */
        if (!out || outsize < 2)
            return FALSE;
        if ((s = stub_read("SLD1.in", NULL)) != NULL) {
            sscanf(s, "%dx%d", &cols, &rows);
            free(s);
        }
        v = code ? cols : rows;
        out[0] = v;
        out[1] = v >> 8;
        *ret = 2;
        return TRUE;
    case 2: stub_log("SLD1 BACKLIGHT %s", in && insize > 0 && in[0] ? "ON" : "OFF"); return TRUE;
    case 3: /* SET_CONTRAST */
        if (!in || insize < 1)
            return FALSE;
        d->contrast = in[0];
        if (insize >= 2)
            stub_log("SLD1 CONTRAST %d %d", in[0], in[1]);
        else
            stub_log("SLD1 CONTRAST %d", in[0]);
        return TRUE;
    case 6: stub_log("SLD1 GRAPHMODE %d", in && insize > 0 ? in[0] : 0); return TRUE;
    case 7: /* GET_CONTRAST */
    case 8: /* GET_CONTRAST_RANGE */
        if (!out || outsize < 1)
            return FALSE;
        out[0] = code == 7 ? d->contrast : 0x3F;
        *ret = 1;
        return TRUE;
    }
    return FALSE;
}

BOOL DeviceIoControl(intptr_t h, int code, uint8_t *in, int insize, uint8_t *out, int outsize, int *ret, int overlap)
{
    handle_t *d = get(h);
    *ret = 0;
    if (!d)
        return FALSE;
    if (is(d, "PNT1"))
        return printer(code, in, insize, out, outsize, ret);
    if (is(d, "TCH2"))
        return touch(h, code, in, insize, out, outsize, ret);
    if (is(d, "PKD1"))
        return power(h, code, in, insize, out, outsize, ret);
    if (is(d, "CAT1"))
        return telcat(h, code, out, outsize, ret);
    if (is(d, "SLD1"))
        return display(d, code, in, insize, out, outsize, ret);
    if (is(d, "RID1"))
        return rid_ioctl(code, in, insize, out, outsize, ret);
    if (!strncmp(d->name, "SAM", 3))
        return sam_ioctl(d->name, code, in, insize, out, outsize, ret);
    return FALSE;
}

/* ---- power, memory, messages, dial-up ---- */

static void narrow(const uint16_t *w, char *out, size_t n)
{
    size_t i;
    for (i = 0; w && w[i] && i + 1 < n; i++)
        out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

uint32_t SetDevicePower(const char *dev, uint32_t flag, uint32_t mode)
{
    stub_log("SetDevicePower %s %u %u", dev ? dev : "", flag, mode);
    return 0;
}

uint32_t SetSystemPowerState(const uint16_t *state, uint32_t flags, uint32_t options)
{
    char s[128];
    narrow(state, s, sizeof s);
    stub_log("SetSystemPowerState %s 0x%X 0x%X", state ? s : "NULL", flags, options);
    return 0;
}

intptr_t SendMessage(intptr_t hwnd, uint32_t msg, int32_t wparam, uint32_t lparam)
{
    stub_log("SendMessage %ld 0x%X %d %u", (long)hwnd, msg, wparam, lparam);
    return 0;
}

#pragma pack(push, 1)
typedef struct {
    uint8_t ac, flag, percent, r1;
    uint32_t life, full;
    uint8_t r2, bflag, bpercent, r3;
    uint32_t blife, bfull, r4, r5, r6, r7;
} power_ex;
typedef struct {
    power_ex ex;
    uint32_t volt, cur, avgcur, avgint, mah, temp, bvolt;
    uint8_t chem, r1;
    uint16_t r2;
    uint32_t r3, r4, r5, r6;
} power_ex2;
#pragma pack(pop)

static int supply(const char *name, const char *what, long *v)
{
    char p[512];
    snprintf(p, sizeof p, "/sys/class/power_supply/%s/%s", name, what);
    return read_long(p, v);
}

static void power_status(power_ex2 *s)
{
    char p[512], type[32], status[32], bat[256] = "";
    FILE *f;
    long v;
    int mains = 0, online = 0;
    FILE *d = popen("ls /sys/class/power_supply 2>/dev/null", "r");
    memset(s, 0, sizeof *s);
    s->ex.flag = 0x80;
    s->ex.percent = s->ex.bpercent = 255;
    s->ex.bflag = 0xFF;
    s->ex.life = s->ex.full = s->ex.blife = s->ex.bfull = 0xFFFFFFFF;
    s->chem = 0xFF;
    while (d && fgets(p, sizeof p, d)) {
        char name[256];
        snprintf(name, sizeof name, "%.*s", (int)strcspn(p, "\n"), p);
        snprintf(p, sizeof p, "/sys/class/power_supply/%s/type", name);
        type[0] = 0;
        if ((f = fopen(p, "r")) != NULL) {
            if (!fscanf(f, "%31s", type))
                type[0] = 0;
            fclose(f);
        }
        if (!strcmp(type, "Mains")) {
            mains = 1;
            if (supply(name, "online", &v) && v)
                online = 1;
        } else if (!strcmp(type, "Battery") && !bat[0])
            snprintf(bat, sizeof bat, "%s", name);
    }
    if (d)
        pclose(d);
    s->ex.ac = !mains || online ? 1 : 0;
    if (bat[0] && supply(bat, "capacity", &v)) {
        s->ex.percent = (uint8_t)v;
        s->ex.flag = v > 66 ? 1 : v > 10 ? 2 : 4;
        snprintf(p, sizeof p, "/sys/class/power_supply/%s/status", bat);
        if ((f = fopen(p, "r")) != NULL) {
            if (fscanf(f, "%31s", status) == 1 && !strcmp(status, "Charging"))
                s->ex.flag |= 8;
            fclose(f);
        }
        if (supply(bat, "voltage_now", &v))
            s->volt = (uint32_t)(v / 1000);
        if (supply(bat, "current_now", &v))
            s->cur = (uint32_t)(v / 1000);
        if (supply(bat, "temp", &v))
            s->temp = (uint32_t)v;
    }
}

uint32_t GetSystemPowerStatusEx(power_ex *out, BOOL update)
{
    power_ex2 s;
    power_status(&s);
    *out = s.ex;
    return TRUE;
}

uint32_t GetSystemPowerStatusEx2(power_ex2 *out, uint32_t len, BOOL update)
{
    power_ex2 s;
    power_status(&s);
    if (len > sizeof s)
        len = sizeof s;
    memcpy(out, &s, len);
    return len;
}

static unsigned long long meminfo(const char *key)
{
    char l[256];
    unsigned long long v = 0, kb;
    FILE *f = fopen("/proc/meminfo", "r");
    size_t n = strlen(key);
    while (f && fgets(l, sizeof l, f))
        if (!strncmp(l, key, n) && l[n] == ':' && sscanf(l + n + 1, "%llu", &kb) == 1) {
            v = kb * 1024;
            break;
        }
    if (f)
        fclose(f);
    return v;
}

static uint32_t clamp(unsigned long long v) { return v > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)v; }

typedef struct { uint32_t len, load, total, avail, totalpage, availpage, totalvirt, availvirt; } memstatus;

void GlobalMemoryStatus(memstatus *m)
{
    unsigned long long total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    m->len = sizeof *m;
    m->load = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    m->total = clamp(total);
    m->avail = clamp(avail);
    m->totalpage = clamp(meminfo("SwapTotal"));
    m->availpage = clamp(meminfo("SwapFree"));
    m->totalvirt = clamp(total);
    m->availvirt = clamp(avail);
}

BOOL GetSystemMemoryDivision(uint32_t *store, uint32_t *ram, uint32_t *page)
{
    long ps = sysconf(_SC_PAGESIZE);
    *page = (uint32_t)ps;
    *ram = clamp(meminfo("MemTotal") / ps);
    *store = 0;
    return TRUE;
}

uint32_t RasDial(void *ext, void *book, const uint8_t *params, uint32_t type, void *notifier, intptr_t *conn)
{
    char entry[256], user[256];
    narrow((const uint16_t *)(params + 4), entry, sizeof entry);
    narrow((const uint16_t *)(params + 402), user, sizeof user);
    stub_log("RasDial %s %s", entry, user);
    if (!entry[0])
        return 623; /* ERROR_CANNOT_FIND_PHONEBOOK_ENTRY */
    *conn = 0x5A5;
    return 0;
}

uint32_t RasHangUp(intptr_t conn)
{
    stub_log("RasHangUp %ld", (long)conn);
    return 0;
}
