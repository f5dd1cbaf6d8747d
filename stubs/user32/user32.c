/* Stand-in for user32.dll's MessageBoxA (the Windows message box), for Linux.
 * Built into libuser32.dll.so, the name .NET probes for [DllImport("user32.dll")] beside the program or on
 * LD_LIBRARY_PATH. It shows caption and text on the terminal and reads the button from standard input:
 * a line "OK" (any case) is IDOK, anything else is IDCANCEL, and so is the end of input. */
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define IDOK 1
#define IDCANCEL 2

int MessageBoxA(void *hWnd, const char *lpText, const char *lpCaption, unsigned int uType)
{
    char line[256];
    (void)hWnd;
    (void)uType;
    fflush(stdout);
    printf("[%s] %s\nType OK or Cancel: ", lpCaption ? lpCaption : "", lpText ? lpText : "");
    fflush(stdout);
    if (fgets(line, sizeof line, stdin) == NULL)
        return IDCANCEL;
    line[strcspn(line, "\r\n")] = '\0';
    return strcasecmp(line, "OK") == 0 ? IDOK : IDCANCEL;
}
