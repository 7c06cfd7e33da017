/*
 * Stand-in for Windows' user32.dll, which these machines lack: only the two device-notification
 * calls that Win32Usb imports. Built by gcc into libuser32.so (user32.targets), which Mono loads
 * for "user32.dll". No device ever sends a message through it: it hands out and keeps handles.
 */
#include <stddef.h>
#include <stdint.h>

#define DBT_DEVTYP_DEVICEINTERFACE 5
#define MAX_HANDLES 256

/* The head of DEV_BROADCAST_DEVICEINTERFACE, as Win32Usb marshals it. */
struct device_broadcast_header
{
    int32_t size;
    int32_t devicetype;
};

static intptr_t handles[MAX_HANDLES];
static intptr_t last_handle;

/* A new non-zero handle for a non-zero window and a device-interface filter, else 0. */
intptr_t RegisterDeviceNotification(intptr_t window, const struct device_broadcast_header *filter, uint32_t flags)
{
    if (window == 0 || filter == NULL || filter->devicetype != DBT_DEVTYP_DEVICEINTERFACE)
    {
        return 0;
    }

    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i] == 0)
        {
            handles[i] = ++last_handle;
            return handles[i];
        }
    }

    return 0;
}

/* 1 and forgets the handle when this stand-in gave it, else 0. */
int32_t UnregisterDeviceNotification(intptr_t handle)
{
    for (int i = 0; handle != 0 && i < MAX_HANDLES; i++)
    {
        if (handles[i] == handle)
        {
            handles[i] = 0;
            return 1;
        }
    }

    return 0;
}
