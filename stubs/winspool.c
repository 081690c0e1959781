/* Stand-in for the Windows spooler (winspool.drv), built as libwinspool.drv.so so that Mono
 * finds it for DllImport("winspool.drv"). It holds only the seven calls Melsalio.Printer makes
 * and hands the written bytes to the CUPS queue of the printer's name as one raw job. */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *name; int job; } printer_t;

/* DOCINFOA as Printer.cs lays it out: three ANSI strings. */
typedef struct { const char *pDocName; const char *pOutputFile; const char *pDataType; } docinfo_t;

int OpenPrinterA(const char *name, printer_t **handle, void *defaults)
{
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest) return 0;
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(printer_t));
    (*handle)->name = strdup(name);
    return 1;
}

int StartDocPrinterA(printer_t *p, int level, docinfo_t *di)
{
    const char *title = di && di->pDocName ? di->pDocName : "";
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job && cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    {
        cupsCancelJob(p->name, p->job);
        p->job = 0;
    }
    return p->job;
}

int StartPagePrinter(printer_t *p) { return p->job != 0; }

int EndPagePrinter(printer_t *p) { return p->job != 0; }

int WritePrinter(printer_t *p, const char *bytes, int count, int *written)
{
    *written = 0;
    if (!p->job || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(printer_t *p)
{
    int ok = p->job && cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
    p->job = 0;
    return ok;
}

int ClosePrinter(printer_t *p)
{
    free(p->name);
    free(p);
    return 1;
}
