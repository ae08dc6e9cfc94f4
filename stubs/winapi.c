/* Stand-in for the parts of kernel32.dll and winspool.drv that PrintAdjust and the PrinterSettings
   stand-in call, for machines without Windows. A memory block keeps its size in front of it. The
   spooler's printers and ports come from the environment variable PRINTERS, as name=port pairs
   separated by ';'. */
#include <stdlib.h>
#include <string.h>

typedef struct {
    char *pPrinterName, *pPortName;
    unsigned Attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout;
} PRINTER_INFO_5;

void *GlobalAlloc(unsigned flags, size_t size) {
    size_t *block = calloc(1, sizeof(size_t) + size);
    *block = size;
    return block + 1;
}

void *GlobalLock(void *mem) { return mem; }

int GlobalUnlock(void *mem) { return 0; }

size_t GlobalSize(void *mem) { return ((size_t *)mem)[-1]; }

void *GlobalFree(void *mem) {
    free((size_t *)mem - 1);
    return NULL;
}

/* The handle is the printer's "name=port" pair. */
int OpenPrinterA(const char *name, char **printer, void *defaults) {
    size_t length = name ? strlen(name) : 0;
    for (const char *pair = getenv("PRINTERS"); length && pair; pair = strchr(pair, ';')) {
        pair += *pair == ';';
        if (strncmp(pair, name, length) == 0 && pair[length] == '=') {
            *printer = strndup(pair, strcspn(pair, ";"));
            return 1;
        }
    }
    return 0;
}

int GetPrinterA(char *printer, unsigned level, char *buffer, unsigned size, unsigned *needed) {
    PRINTER_INFO_5 *info = (PRINTER_INFO_5 *)buffer;
    size_t port = strrchr(printer, '=') - printer;
    *needed = sizeof(PRINTER_INFO_5) + strlen(printer) + 1;
    if (level != 5 || !buffer || size < *needed)
        return 0;
    memset(info, 0, sizeof(PRINTER_INFO_5));
    info->pPrinterName = strcpy(buffer + sizeof(PRINTER_INFO_5), printer);
    info->pPrinterName[port] = 0;
    info->pPortName = info->pPrinterName + port + 1;
    return 1;
}

int ClosePrinter(char *printer) {
    free(printer);
    return 1;
}
