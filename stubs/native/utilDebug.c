/* Stand-in for the product's native utilDebug.dll: appends trace lines to the file named by
   UTILDEBUG_LOG; with the variable unset, tracing is off and nothing is written. */
#include "common.h"

int IsDebugEnabled(void)
{
    return getenv("UTILDEBUG_LOG") != NULL;
}

/* szFormat is always "%s" from the managed side, so sLog is written as it is. */
void DebugLogEx(int iCategory, const uint16_t *szFilename, int iLine, const uint16_t *szFormat, const uint16_t *sLog)
{
    const char *path = getenv("UTILDEBUG_LOG");
    FILE *f;
    char stamp[32];
    char *file, *text;
    (void)iLine; (void)szFormat;
    if (path == NULL || (f = fopen(path, "a")) == NULL) return;
    file = utf16_to_utf8(szFilename);
    text = utf16_to_utf8(sLog);
    time_stamp(stamp, sizeof stamp);
    fprintf(f, "%s\t0x%04X\t%s\t%s\n", stamp, iCategory, file, text);
    fclose(f);
    free(file);
    free(text);
}
