/*
 * Stand-in for setupapi.dll on machines without Windows: the SetupAPI calls that Win32Wrapper
 * declares, answered from the folder of device files (devicefile.h). A file whose name starts
 * with '.' is still being written and is passed over. Built by native.targets as
 * libsetupapi.dll.so.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include "devicefile.h"

#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define INVALID_HANDLE_VALUE ((void *)-1)

#define SPDRP_DEVICEDESC 0x00
#define SPDRP_HARDWAREID 0x01
#define SPDRP_CLASS 0x07
#define SPDRP_FRIENDLYNAME 0x0C
#define SPDRP_LOCATION_INFORMATION 0x0D

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

/* A device information set: the text of each device file listed, with its DevInst. */
typedef struct
{
    int count;
    struct
    {
        uint32_t devInst;
        char *text;
    } *nodes;
} DeviceSet;

static const GUID portsClass = { 0x4d36e978, 0xe325, 0x11ce, { 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 } };

/* Every instance ID seen; a DevInst is its place here plus one, valid as long as the process. */
static char **instanceIds = NULL;
static uint32_t instanceCount = 0;
static pthread_mutex_t instanceLock = PTHREAD_MUTEX_INITIALIZER;

static uint32_t dev_inst(const char *instanceId, size_t length)
{
    pthread_mutex_lock(&instanceLock);
    uint32_t index = 0;
    while (index < instanceCount && (strlen(instanceIds[index]) != length || strncmp(instanceIds[index], instanceId, length) != 0))
    {
        index++;
    }
    if (index == instanceCount)
    {
        instanceIds = realloc(instanceIds, (instanceCount + 1) * sizeof *instanceIds);
        instanceIds[instanceCount++] = strndup(instanceId, length);
    }
    pthread_mutex_unlock(&instanceLock);
    return index + 1;
}

static int visible(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

static char *read_file(const char *path)
{
    FILE *file = fopen(path, "r");
    char *text = NULL;
    size_t size = 0;
    if (file == NULL)
    {
        return NULL;
    }
    if (getdelim(&text, &size, '\0', file) < 0)
    {
        free(text);
        text = NULL;
    }
    fclose(file);
    return text;
}

/* The Ports class lists the nodes of class Ports; an enumerator such as "USB" the nodes whose
 * instance ID starts with "USB\". */
static int listed(const char *text, const GUID *classGuid, const char *enumerator)
{
    size_t length;
    const char *instanceId = device_value(text, "InstanceID", &length);
    if (instanceId == NULL)
    {
        return 0;
    }
    if (classGuid != NULL)
    {
        const char *deviceClass = device_value(text, "Class", &length);
        if (memcmp(classGuid, &portsClass, sizeof portsClass) != 0 || deviceClass == NULL || length != 5 || strncmp(deviceClass, "Ports", 5) != 0)
        {
            return 0;
        }
    }
    if (enumerator != NULL)
    {
        size_t enumeratorLength = strlen(enumerator);
        if (strncmp(instanceId, enumerator, enumeratorLength) != 0 || instanceId[enumeratorLength] != '\\')
        {
            return 0;
        }
    }
    return 1;
}

static const char *device_text(const DeviceSet *set, const SP_DEVINFO_DATA *data)
{
    for (int i = 0; i < set->count; i++)
    {
        if (set->nodes[i].devInst == data->DevInst)
        {
            return set->nodes[i].text;
        }
    }
    return NULL;
}

void *SetupDiGetClassDevs(const GUID *ClassGuid, const char *Enumerator, void *hwndParent, uint32_t Flags)
{
    const char *folder = getenv("PRILATEC_DEVICES");
    if (folder == NULL || *folder == '\0')
    {
        folder = DEVICE_FOLDER_DEFAULT;
    }

    DeviceSet *set = calloc(1, sizeof *set);
    struct dirent **entries;
    int count = scandir(folder, &entries, visible, alphasort);
    if (count > 0)
    {
        set->nodes = calloc(count, sizeof *set->nodes);
    }
    for (int i = 0; i < count; i++)
    {
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", folder, entries[i]->d_name);
        char *text = read_file(path);
        size_t length;
        if (text != NULL && listed(text, ClassGuid, Enumerator))
        {
            const char *instanceId = device_value(text, "InstanceID", &length);
            set->nodes[set->count].devInst = dev_inst(instanceId, length);
            set->nodes[set->count++].text = text;
        }
        else
        {
            free(text);
        }
        free(entries[i]);
    }
    if (count >= 0)
    {
        free(entries);
    }
    return set;
}

int SetupDiEnumDeviceInfo(DeviceSet *DeviceInfoSet, uint32_t MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    if (MemberIndex >= (uint32_t)DeviceInfoSet->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    DeviceInfoData->DevInst = DeviceInfoSet->nodes[MemberIndex].devInst;
    return 1;
}

/* The property as a UTF-8 string; SPDRP_HARDWAREID is a list of strings ended by an empty one. */
int SetupDiGetDeviceRegistryProperty(DeviceSet *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, uint32_t Property,
    uint32_t *PropertyRegDataType, char *PropertyBuffer, uint32_t PropertyBufferSize, uint32_t *RequiredSize)
{
    const char *key = Property == SPDRP_DEVICEDESC ? "DeviceDesc"
        : Property == SPDRP_HARDWAREID ? "HardwareID"
        : Property == SPDRP_CLASS ? "Class"
        : Property == SPDRP_FRIENDLYNAME ? "FriendlyName"
        : Property == SPDRP_LOCATION_INFORMATION ? "Location" : NULL;
    const char *text = device_text(DeviceInfoSet, DeviceInfoData);
    size_t length;
    const char *value = (key != NULL && text != NULL) ? device_value(text, key, &length) : NULL;
    if (value == NULL)
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }

    int multiString = Property == SPDRP_HARDWAREID;
    uint32_t size = (uint32_t)length + 1 + multiString;
    *RequiredSize = size;
    if (PropertyBuffer == NULL || PropertyBufferSize < size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(PropertyBuffer, value, length);
    memset(PropertyBuffer + length, 0, 1 + multiString);
    *PropertyRegDataType = multiString ? REG_MULTI_SZ : REG_SZ;
    return 1;
}

/* The key is a copy of the device file, read by advapi32.c and freed by its RegCloseKey. */
void *SetupDiOpenDevRegKey(DeviceSet *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, int Scope, int HwProfile, int KeyType, int samDesired)
{
    const char *text = device_text(DeviceInfoSet, DeviceInfoData);
    if (text == NULL)
    {
        errno = ERROR_INVALID_DATA;
        return INVALID_HANDLE_VALUE;
    }
    return strdup(text);
}

int SetupDiDestroyDeviceInfoList(DeviceSet *DeviceInfoSet)
{
    if (DeviceInfoSet != NULL && (void *)DeviceInfoSet != INVALID_HANDLE_VALUE)
    {
        for (int i = 0; i < DeviceInfoSet->count; i++)
        {
            free(DeviceInfoSet->nodes[i].text);
        }
        free(DeviceInfoSet->nodes);
        free(DeviceInfoSet);
    }
    return 1;
}

int CM_Get_Device_ID(uint32_t dnDevInst, char *Buffer, int BufferLen, int ulFlags)
{
    int result = CR_SUCCESS;
    pthread_mutex_lock(&instanceLock);
    if (dnDevInst == 0 || dnDevInst > instanceCount)
    {
        result = CR_NO_SUCH_DEVNODE;
    }
    else if (strlen(instanceIds[dnDevInst - 1]) >= (size_t)BufferLen)
    {
        result = CR_BUFFER_SMALL;
    }
    else
    {
        strcpy(Buffer, instanceIds[dnDevInst - 1]);
    }
    pthread_mutex_unlock(&instanceLock);
    return result;
}
