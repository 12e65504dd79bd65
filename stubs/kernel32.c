/* Stand-in for Windows' kernel32, which Mono does not have: only GetShortPathName, which
   PelleVel's Main calls. Linux paths have no short 8.3 form, so the path is handed back as it is. */
#include <string.h>

int GetShortPathName(const char *lpszLongPath, char *lpszShortPath, int bufSize)
{
    int length = (int)strlen(lpszLongPath);

    if (length + 1 > bufSize)
    {
        return length + 1;
    }
    memcpy(lpszShortPath, lpszLongPath, length + 1);
    return length;
}
