/* Stand-in for the label printer's Win32 library (FenlefenWin32), written from the agent's call:
   PrintFromXML takes one label's XML and "prints" it by appending it to the file named by
   FENLEFEN_LABELS (labels.xml in the current folder when unset). */
#include <stdio.h>
#include <stdlib.h>

int PrintFromXML(const char *xml, int length)
{
    const char *path = getenv("FENLEFEN_LABELS");
    FILE *file = fopen(path ? path : "labels.xml", "ab");
    if (!file)
        return -1;
    fwrite(xml, 1, (size_t)length, file);
    fputc('\n', file);
    fclose(file);
    return 0;
}
