/*
 * Stand-in shared by setupapi.c and advapi32.c: the device tree is a folder of device files, one
 * text file of Key=Value lines per present device node (InstanceID, HardwareID, Class,
 * FriendlyName, DeviceDesc, Location, PortName, Serial). PRILATEC_DEVICES names the folder.
 */
#include <string.h>

#define DEVICE_FOLDER_DEFAULT "/tmp/prilatec-devices"

/* The value of key in a device file's text, and its length; NULL when the file has no such key. */
static const char *device_value(const char *text, const char *key, size_t *length)
{
    size_t keyLength = strlen(key);
    const char *line = text;
    while (line != NULL)
    {
        if (strncmp(line, key, keyLength) == 0 && line[keyLength] == '=')
        {
            const char *value = line + keyLength + 1;
            *length = strcspn(value, "\r\n");
            return value;
        }
        line = strchr(line, '\n');
        if (line != NULL)
        {
            line++;
        }
    }
    return NULL;
}
