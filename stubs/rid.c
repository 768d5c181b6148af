/* Stand-in for the terminal's Mifare card reader driver (RID1:). Contract: ../shared/STANDINS.md. */
#include "stubs.h"

int rid_ioctl(int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret)
{
    return FALSE;
}
