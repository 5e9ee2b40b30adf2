/* Stand-in for the Windows spooler's winspool.Drv, built off Windows into libwinspool.Drv.so:
   a printer named NAME is installed when the file printers/NAME exists in the working folder,
   and the bytes written RAW to it are appended to that file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { FILE *file; } printer;

static const char folder[] = "printers/";

int OpenPrinterA(const char *name, printer **handle, void *defaults)
{
    char *path;
    FILE *file;
    *handle = NULL;
    if (name == NULL || strchr(name, '/') != NULL) return 0;
    path = malloc(sizeof folder + strlen(name));
    if (path == NULL) return 0;
    strcpy(path, folder);
    strcat(path, name);
    file = fopen(path, "r+b");
    free(path);
    if (file == NULL) return 0;
    *handle = malloc(sizeof(printer));
    if (*handle == NULL) { fclose(file); return 0; }
    (*handle)->file = file;
    return 1;
}

int StartDocPrinterA(printer *handle, int level, void *docInfo)
{
    return handle != NULL && fseek(handle->file, 0, SEEK_END) == 0;
}

int StartPagePrinter(printer *handle) { return handle != NULL; }

int WritePrinter(printer *handle, const void *bytes, int count, int *written)
{
    *written = 0;
    if (handle == NULL || count < 0) return 0;
    *written = (int)fwrite(bytes, 1, (size_t)count, handle->file);
    return *written == count;
}

int EndPagePrinter(printer *handle) { return handle != NULL && fflush(handle->file) == 0; }

int EndDocPrinter(printer *handle) { return handle != NULL && fflush(handle->file) == 0; }

int ClosePrinter(printer *handle)
{
    int closed;
    if (handle == NULL) return 0;
    closed = fclose(handle->file) == 0;
    free(handle);
    return closed;
}
