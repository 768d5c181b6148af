/* Stand-in for the terminal's Mifare card reader driver (RID1:). Not the reader's firmware:
   the card in the field is RID1.card in the device folder, a Mifare Classic 1K image of 64
   lines of 32 hex digits (block 0 starts with the 4-byte serial; every fourth block is a sector
   trailer: key A, four access bytes, key B), and what the card stores is written back to it.
   Contract: ../shared/STANDINS.md and the card reader issue. */
#include "stubs.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { MI_OK = 0, MI_NOTAGERR = 1, MI_AUTHERR = 4, MI_SERNRERR = 8, MI_NOTAUTHERR = 10,
       MI_BYTECOUNTERR = 12, MI_TRANSERR = 14, MI_UNKNOWN_COMMAND = 23, MI_VALERR = 124 };

static uint8_t card[64][16];
static int selected, halted, auth_sector = -1, have_transfer;
static uint8_t transfer_value[4], transfer_addr[4];

/* Loads RID1.card; without it (or with another card) the field is empty. */
static int load(void)
{
    char *s = stub_read("RID1.card", NULL);
    int n = s ? stub_hex(s, &card[0][0], sizeof card) : 0;
    free(s);
    if (n != (int)sizeof card) {
        selected = halted = have_transfer = 0;
        auth_sector = -1;
        return 0;
    }
    return 1;
}

static void save(void)
{
    char path[4096];
    FILE *f;
    int b, i;
    if (!stub_path(path, sizeof path, "RID1.card") || (f = fopen(path, "w")) == NULL)
        return;
    for (b = 0; b < 64; b++) {
        for (i = 0; i < 16; i++)
            fprintf(f, "%02X", card[b][i]);
        fputc('\n', f);
    }
    fclose(f);
}

/* A value block: value, its complement, the value; address, its complement, twice. */
static int value_of(int b, uint32_t *v)
{
    uint8_t *d = card[b];
    uint32_t v1 = d[0] | d[1] << 8 | d[2] << 16 | (uint32_t)d[3] << 24;
    uint32_t v2 = d[4] | d[5] << 8 | d[6] << 16 | (uint32_t)d[7] << 24;
    uint32_t v3 = d[8] | d[9] << 8 | d[10] << 16 | (uint32_t)d[11] << 24;
    if (b % 4 == 3 || v1 != ~v2 || v1 != v3 || d[12] != d[14] || d[13] != d[15] || d[12] != (uint8_t)~d[13])
        return 0;
    *v = v1;
    return 1;
}

static int authenticate(int type, int sector, const uint8_t *key)
{
    const uint8_t *t;
    if (sector > 15)
        return MI_AUTHERR;
    t = card[sector * 4 + 3];
    auth_sector = -1;
    if (memcmp(type == 4 ? t + 10 : t, key, 6) != 0)
        return MI_AUTHERR;
    auth_sector = sector;
    return MI_OK;
}

static int command(int cmd, const uint8_t *p, int n, uint8_t *data, int *dn)
{
    static const int len[][2] = { { 0x52, 0 }, { 0x41, 1 }, { 0x42, 1 }, { 0x43, 4 }, { 0x73, 8 },
        { 0x46, 1 }, { 0x47, 17 }, { 0x48, 5 }, { 0x49, 5 }, { 0x4A, 1 }, { 0x4B, 1 }, { 0x45, 0 },
        { 0x4F, 0 }, { 0xB0, 8 }, { 0xB2, 10 }, { 0xB3, 9 }, { 0x74, 2 } };
    int i, known = cmd == 0x71, b = n > 0 ? p[0] : 0;
    uint32_t v, amount;
    for (i = 0; i < (int)(sizeof len / sizeof len[0]); i++)
        if (len[i][0] == cmd) {
            known = 1;
            if (len[i][1] != n)
                return MI_BYTECOUNTERR;
        }
    if (!known)
        return MI_UNKNOWN_COMMAND;
    if (cmd == 0x71 && n != 1 && n != 2)
        return MI_BYTECOUNTERR;
    switch (cmd) {
    case 0x52: /* Config */
        return MI_OK;
    case 0x4F: /* GetInfo: product class code, serial, version */
        memcpy(data, "\x51\x52\x44\x30\x31", 5);
        data[5] = 1; data[6] = data[7] = data[8] = 0;
        data[9] = 0x10;
        *dn = 10;
        return MI_OK;
    case 0xB0: /* the communication password: the reader keeps it in its log */
        stub_log("RID1 PASSWORD %02X%02X%02X%02X%02X%02X%02X%02X", p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7]);
        return MI_OK;
    }
    if (!load())
        return MI_NOTAGERR;
    switch (cmd) {
    case 0x41: /* Request: 0 wakes idle cards, 1 halted ones too */
        if (halted && p[0] == 0)
            return MI_NOTAGERR;
        halted = selected = 0;
        auth_sector = -1;
        data[0] = 0x04; data[1] = 0x00;
        *dn = 2;
        return MI_OK;
    case 0x42: case 0x71: case 0x74: /* Anticoll, Anticoll2, CascAnticoll: the 4-byte serial is one level */
        if (halted)
            return MI_NOTAGERR;
        memcpy(data, card[0], 4);
        *dn = 4;
        return MI_OK;
    case 0x43: /* Select */
        if (halted)
            return MI_NOTAGERR;
        if (memcmp(p, card[0], 4) != 0)
            return MI_SERNRERR;
        selected = 1;
        data[0] = 0x08;
        *dn = 1;
        return MI_OK;
    case 0x45: /* Halt */
        halted = 1;
        selected = 0;
        auth_sector = -1;
        return MI_OK;
    }
    if (!selected)
        return MI_NOTAGERR;
    if (cmd == 0x73) /* AuthKey: key type, sector, key */
        return authenticate(p[0], p[1], p + 2);
    if (cmd == 0xB2) /* mode, sector, 8 bytes: the reader's key is their first six */
        return authenticate(p[0], p[1], p + 2);
    if (cmd == 0xB3) { /* sector, 8 bytes: key A and key B of its trailer */
        if (p[0] != auth_sector)
            return MI_NOTAUTHERR;
        memcpy(card[p[0] * 4 + 3], p + 1, 6);
        memcpy(card[p[0] * 4 + 3] + 10, p + 1, 6);
        save();
        return MI_OK;
    }
    if (b > 63 || b / 4 != auth_sector)
        return MI_NOTAUTHERR;
    switch (cmd) {
    case 0x46: /* Read */
        memcpy(data, card[b], 16);
        *dn = 16;
        return MI_OK;
    case 0x47: /* Write */
        memcpy(card[b], p + 1, 16);
        save();
        return MI_OK;
    case 0x48: case 0x49: case 0x4A: /* Increment, Decrement, Restore into the transfer register */
        if (!value_of(b, &v))
            return MI_VALERR;
        amount = n == 5 ? (p[1] | p[2] << 8 | p[3] << 16 | (uint32_t)p[4] << 24) : 0;
        v = cmd == 0x48 ? v + amount : cmd == 0x49 ? v - amount : v;
        for (i = 0; i < 4; i++)
            transfer_value[i] = (uint8_t)(v >> (8 * i));
        memcpy(transfer_addr, card[b] + 12, 4);
        have_transfer = 1;
        return MI_OK;
    case 0x4B: /* Transfer */
        if (!have_transfer)
            return MI_TRANSERR;
        for (i = 0; i < 4; i++) {
            card[b][i] = card[b][8 + i] = transfer_value[i];
            card[b][4 + i] = (uint8_t)~transfer_value[i];
        }
        memcpy(card[b] + 12, transfer_addr, 4);
        have_transfer = 0;
        save();
        return MI_OK;
    }
    return MI_UNKNOWN_COMMAND;
}

int rid_ioctl(int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    uint8_t data[32];
    int dn = 0, st;
    if (code == 2) { /* Turn_OFF: the field drops */
        selected = halted = have_transfer = 0;
        auth_sector = -1;
        return TRUE;
    }
    if (code != 1 || !in || insize < 3 || !out || outsize < 3)
        return FALSE;
    st = 3 + in[2] <= insize ? command(in[1], in + 3, in[2], data, &dn) : MI_BYTECOUNTERR;
    if (st != MI_OK || 3 + dn > outsize)
        dn = 0;
    memset(out, 0, outsize);
    out[1] = (uint8_t)st;
    out[2] = (uint8_t)dn;
    memcpy(out + 3, data, dn);
    *ret = 3 + dn;
    return st == MI_OK;
}
