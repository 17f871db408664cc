/*
 * Stand-in for Windows' setupapi.dll, which can't be had here: the device interface set of the
 * DFU class GUID holds one interface, the BEAM device in DFU mode that stubs/DFU/STDFU.c stands
 * in for (shared/DEVICE.md). It exports only the functions FirmwareUpdate declares; strings are
 * in the one-byte character width that the C# declarations marshal on Linux.
 * The test build compiles it with gcc under the name setupapi.dll.
 */
#include <string.h>

/* {3FE809AB-FB91-4CB5-A643-69670D52366E} as it lies in memory */
static const unsigned char dfu_class[16] = {
    0xAB, 0x09, 0xE8, 0x3F, 0x91, 0xFB, 0xB5, 0x4C, 0xA6, 0x43, 0x69, 0x67, 0x0D, 0x52, 0x36, 0x6E
};
static const char device_path[] = "\\\\?\\usb#vid_0483&pid_df11#stub00001#{3fe809ab-fb91-4cb5-a643-69670d52366e}";
static int dfu_set, other_set;

typedef struct {
    int cbSize;
    unsigned char InterfaceClassGuid[16];
    int Flags;
    void *Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct {
    int cbSize;
    char DevicePath[256];
} SP_DEVICE_INTERFACE_DETAIL_DATA;

void *SetupDiGetClassDevs(const unsigned char *class_guid, const void *enumerator, void *parent, unsigned int flags)
{
    (void)enumerator, (void)parent, (void)flags;
    return memcmp(class_guid, dfu_class, 16) == 0 ? &dfu_set : &other_set;
}

int SetupDiEnumDeviceInterfaces(void *set, void *device_info, const unsigned char *class_guid, unsigned int index,
                                SP_DEVICE_INTERFACE_DATA *data)
{
    (void)device_info;
    if (set != &dfu_set || memcmp(class_guid, dfu_class, 16) != 0 || index != 0)
        return 0;
    memcpy(data->InterfaceClassGuid, dfu_class, 16);
    data->Flags = 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA *detail,
                                    unsigned int detail_size, unsigned int *required_size, void *device_info)
{
    (void)device_info;
    if (required_size)
        *required_size = sizeof(int) + sizeof device_path;
    if (set != &dfu_set || data == NULL || detail == NULL || detail_size < sizeof(int) + sizeof device_path)
        return 0;
    strcpy(detail->DevicePath, device_path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == &dfu_set || set == &other_set;
}
