/*
 * Stand-in for advapi32.dll on machines without Windows: the registry calls that Win32Wrapper
 * declares. A key is the copy of a device file that setupapi.c's SetupDiOpenDevRegKey hands out.
 * Built by native.targets as libadvapi32.dll.so.
 */
#include <stdint.h>
#include <stdlib.h>
#include "devicefile.h"

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1

int RegQueryValueEx(void *hKey, const char *lpValueName, int lpReserved, uint32_t *lpType, char *lpData, uint32_t *lpcbData)
{
    size_t length;
    const char *value = device_value(hKey, lpValueName, &length);
    if (value == NULL)
    {
        return ERROR_FILE_NOT_FOUND;
    }

    uint32_t size = (uint32_t)length + 1;
    if (lpData == NULL || *lpcbData < size)
    {
        *lpcbData = size;
        return lpData == NULL ? ERROR_SUCCESS : ERROR_MORE_DATA;
    }

    memcpy(lpData, value, length);
    lpData[length] = '\0';
    *lpType = REG_SZ;
    *lpcbData = size;
    return ERROR_SUCCESS;
}

int RegCloseKey(void *hKey)
{
    free(hKey);
    return ERROR_SUCCESS;
}
