/* Shared helpers of the terminal's stand-ins (libcoredll.so exports them, libtvout.so uses
   them). Contract: ../shared/STANDINS.md. Not vendor code. */
#ifndef QUANOTRA_STUBS_H
#define QUANOTRA_STUBS_H
#include <stddef.h>
#include <stdint.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

int stub_path(char *out, size_t n, const char *file);   /* device folder/file; 0 without folder */
void stub_log(const char *fmt, ...);                     /* one line into stubs.log */
char *stub_read(const char *file, size_t *len);          /* whole file (malloc'd, 0-ended) or NULL */
int stub_take_line(const char *file, char *line, size_t n); /* first line, removed from the file */
int stub_hex(const char *s, uint8_t *out, int max);      /* hex digit pairs (blanks between) into bytes */
void *stub_gdip(const char *sym);                        /* a libgdiplus function */
int stub_save_png(void *image, const char *file);        /* GpImage* saved into the device folder */
void stub_printer_busy(int ms);                          /* PNT1: reports busy for ms */

/* the card reader (rid.c) and the smart-card slots (sam.c) */
int rid_ioctl(int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret);
int sam_ioctl(const char *name, int code, const uint8_t *in, int insize, uint8_t *out, int outsize, int *ret);
int sam_read(const char *name, uint8_t *buf, int len);
void sam_write(const char *name, const uint8_t *buf, int len);
void sam_open(const char *name);
#endif
