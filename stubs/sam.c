/* Stand-in for the terminal's smart-card slot driver (SAM<n>:). Not a card's operating system:
   a card is in slot n while SAM<n>.atr exists (its ATR in hex); it speaks T=0 for GET CHALLENGE,
   SELECT FILE (3F00 only) and READ BINARY by SFI from SAM<n>.ef<SFI> (hex), and echoes a PTS
   request. Contract: ../shared/STANDINS.md and the smart-card issue. */
#include "stubs.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SLOTS 10

typedef struct {
    int was_in;           /* presence at the last GETSTATUS */
    uint8_t q[600];       /* what the card sends next */
    int qn;
    uint8_t ins;          /* an instruction waiting for its data */
    int want, got;
    uint8_t data[256];
    uint8_t hdr[5];       /* the command header received so far */
    int hn;
} slot_t;
static slot_t slots[SLOTS];

static slot_t *slot_of(const char *name, int *n)
{
    *n = atoi(name + 3);
    return *n >= 0 && *n < SLOTS ? &slots[*n] : NULL;
}

static int hexfile(const char *file, uint8_t *out, int max)
{
    char *s = stub_read(file, NULL);
    int n;
    if (!s)
        return -1;
    n = stub_hex(s, out, max);
    free(s);
    return n;
}

static int atr(int n, uint8_t *out)
{
    char file[32];
    snprintf(file, sizeof file, "SAM%d.atr", n);
    return hexfile(file, out, 33);
}

static void send(slot_t *s, const uint8_t *b, int n)
{
    if (n > 0 && s->qn >= 0 && s->qn + n <= (int)sizeof s->q) {
        memcpy(s->q + s->qn, b, n);
        s->qn += n;
    }
}

static void sw(slot_t *s, uint8_t sw1, uint8_t sw2)
{
    uint8_t b[2] = { sw1, sw2 };
    send(s, b, 2);
}

static void header(slot_t *s, int n, const uint8_t *h)
{
    uint8_t ins = h[1], buf[300];
    int le = h[4] ? h[4] : 256, len, i;
    char file[32];
    FILE *r;
    switch (ins) {
    case 0x84: /* GET CHALLENGE */
        r = fopen("/dev/urandom", "rb");
        if (!r || fread(buf, 1, le, r) != (size_t)le)
            for (i = 0; i < le; i++)
                buf[i] = (uint8_t)rand();
        if (r)
            fclose(r);
        send(s, &ins, 1);
        send(s, buf, le);
        sw(s, 0x90, 0x00);
        return;
    case 0xA4: /* SELECT FILE: its data comes after the procedure byte */
        s->ins = ins;
        s->want = h[4];
        s->got = 0;
        send(s, &ins, 1);
        return;
    case 0xB0: /* READ BINARY */
        snprintf(file, sizeof file, "SAM%d.ef%d", n, h[2] & 0x1F);
        if (!(h[2] & 0x80) || (len = hexfile(file, buf, sizeof buf)) < 0)
            sw(s, 0x6A, 0x82);
        else if (h[3] >= len)
            sw(s, 0x6B, 0x00);
        else if (h[3] + le > len)
            sw(s, 0x6C, (uint8_t)(len - h[3]));
        else {
            send(s, &ins, 1);
            send(s, buf + h[3], le);
            sw(s, 0x90, 0x00);
        }
        return;
    }
    sw(s, 0x6D, 0x00);
}

void sam_write(const char *name, const uint8_t *buf, int len)
{
    int n, k, i;
    slot_t *s = slot_of(name, &n);
    uint8_t a[33];
    if (!s || atr(n, a) < 0)
        return;
    if (s->want > 0) { /* the data of the instruction waiting for it */
        k = len < s->want - s->got ? len : s->want - s->got;
        memcpy(s->data + s->got, buf, k);
        s->got += k;
        if (s->got == s->want) {
            s->want = 0;
            if (s->got == 2 && s->data[0] == 0x3F && s->data[1] == 0x00)
                sw(s, 0x90, 0x00);
            else
                sw(s, 0x6A, 0x82);
        }
        if (len > k) /* bytes past the data start the next command */
            sam_write(name, buf + k, len - k);
    } else if (len == 4 && buf[0] == 0xFF && !s->hn) /* PTS request: echoed */
        send(s, buf, 4);
    else
        for (i = 0; i < len && !s->want; i++) { /* five header bytes make a command */
            s->hdr[s->hn++] = buf[i];
            if (s->hn == 5) {
                s->hn = 0;
                header(s, n, s->hdr);
            }
        }
}

int sam_read(const char *name, uint8_t *buf, int len)
{
    int n;
    slot_t *s = slot_of(name, &n);
    if (!s)
        return 0;
    if (len > s->qn)
        len = s->qn;
    memcpy(buf, s->q, len);
    memmove(s->q, s->q + len, s->qn - len);
    s->qn -= len;
    return len;
}

static uint32_t u32(const uint8_t *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }

int sam_ioctl(const char *name, int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    int n, len, in_slot;
    slot_t *s = slot_of(name, &n);
    uint8_t a[33];
    uint32_t st;
    if (!s)
        return FALSE;
    len = atr(n, a);
    in_slot = len >= 0;
    switch (code) {
    case 0: stub_log("SAM%d POWERON", n); return TRUE;
    case 1: stub_log("SAM%d POWEROFF", n); return TRUE;
    case 5: stub_log("SAM%d DEACTIVATE", n); return TRUE;
    case 9: /* CLEARFIFO */
        s->qn = 0;
        stub_log("SAM%d CLEARFIFO", n);
        return TRUE;
    case 8: /* SETPARAMETER: SC_PARA n, t, cwt, bwt, fi, di */
        if (!in || insize < 24)
            return FALSE;
        stub_log("SAM%d SETPARAMETER n=%u t=%u cwt=%u bwt=%u fi=%u di=%u", n, u32(in), u32(in + 4), u32(in + 8), u32(in + 12), u32(in + 16), u32(in + 20));
        return TRUE;
    case 14: /* MATCHREADER: Fi in the high half, Di in the low */
        if (!in || insize < 4)
            return FALSE;
        stub_log("SAM%d MATCHREADER %u %u", n, u32(in) >> 16, u32(in) & 0xFFFF);
        return TRUE;
    case 4: /* ACTIVATE: the card resets */
        s->qn = s->want = s->hn = 0;
        return in_slot;
    case 12: /* GETATR */
        if (!in_slot || !out || outsize < len)
            return FALSE;
        memcpy(out, a, len);
        *ret = len;
        return TRUE;
    case 10: /* GETSTATUS */
        if (!out || outsize < 4)
            return FALSE;
        st = (in_slot ? 0x80000000u : 0) | (in_slot != s->was_in ? 1 : 0);
        s->was_in = in_slot;
        if (!in_slot)
            s->qn = s->want = s->hn = 0;
        out[0] = st; out[1] = st >> 8; out[2] = st >> 16; out[3] = st >> 24;
        *ret = 4;
        return TRUE;
    }
    return FALSE;
}

void sam_open(const char *name)
{
    int n;
    slot_t *s = slot_of(name, &n);
    if (s)
        memset(s, 0, sizeof *s);
}
