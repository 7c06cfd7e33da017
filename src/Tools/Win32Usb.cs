using System;
using System.Runtime.InteropServices;

namespace LocalTool.Tools
{
    /// <summary>
    /// The user32 device-notification calls that WindowsParseMessagestTool registers with.
    /// </summary>
    public class Win32Usb
    {
        public const int WM_DEVICECHANGE = 0x0219;

        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        public static readonly Guid HIDGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        [StructLayout(LayoutKind.Sequential)]
        private class DeviceBroadcastInterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public short Name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, uint nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// Registers hWnd for arrival and removal notifications of devices of classGuid, and returns
        /// the notification handle (zero on failure).
        /// </summary>
        public static IntPtr RegisterForUsbEvents(IntPtr hWnd, Guid classGuid)
        {
            DeviceBroadcastInterface filter = new DeviceBroadcastInterface();
            filter.Size = Marshal.SizeOf(filter);
            filter.ClassGuid = classGuid;
            filter.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            filter.Reserved = 0;
            return RegisterDeviceNotification(hWnd, filter, 0);
        }
    }
}
