/* Stand-in for the terminal's smart-card slot driver (SAM<n>:). Contract: ../shared/STANDINS.md. */
#include "stubs.h"

int sam_ioctl(const char *name, int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    return FALSE;
}

int sam_read(const char *name, uint8_t *buf, int len) { return 0; }

void sam_write(const char *name, const uint8_t *buf, int len) { }
