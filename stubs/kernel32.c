/* Stand-in for the Windows kernel32.dll function GetUserDefaultUILanguage, which this machine does not have.
 * Returns the Windows language id named in WINDOWS_UI_LANGID (for example 0x0804),
 * or 0x0409, English (United States), when it is unset. Loaded into Mono with LD_PRELOAD. */
#include <stdlib.h>

unsigned short GetUserDefaultUILanguage(void)
{
    const char *langId = getenv("WINDOWS_UI_LANGID");
    return (unsigned short)(langId == NULL ? 0x0409 : strtoul(langId, NULL, 0));
}
