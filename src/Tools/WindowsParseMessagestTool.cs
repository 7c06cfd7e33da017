/*
 * Turns window messages into device arrival and removal events. RegisterHandle passes the window
 * handle and HIDGuid to Win32Usb.RegisterForUsbEvents and keeps both the returned handle and the
 * window handle. The window's message handler must then pass each message to ParseMessages. For
 * WM_DEVICECHANGE, ParseMessages raises OnDeviceArrived or OnDeviceRemoved on two specific wParam
 * values. Dispose passes both stored handles to UnregisterDeviceNotification.
 */
using System;

namespace LocalTool.Tools
{
    public class WindowsParseMessagestTool : Win32Usb, IDisposable
    {
        public event EventHandler OnDeviceRemoved;

        public event EventHandler OnDeviceArrived;

        private IntPtr m_usbEventHandle;

        private IntPtr m_formHandle;

        private readonly Guid m_deviceClass;

        public WindowsParseMessagestTool()
        {
            m_deviceClass = Win32Usb.HIDGuid;
        }

        public void RegisterHandle(IntPtr Handle)
        {
            m_usbEventHandle = Win32Usb.RegisterForUsbEvents(Handle, m_deviceClass);
            m_formHandle = Handle;
        }

        /// <summary>
        /// Any other message or wParam value is ignored, and m is passed by ref but never changed.
        /// </summary>
        public void ParseMessages(ref int m, IntPtr wParam)
        {
            if (m == WM_DEVICECHANGE)
            {
                switch (wParam.ToInt32())
                {
                    case 32768:
                        OnDeviceArrived?.Invoke(this, new EventArgs());
                        break;
                    case 32772:
                        OnDeviceRemoved?.Invoke(this, new EventArgs());
                        break;
                }
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Win32Usb.UnregisterDeviceNotification(m_usbEventHandle);
            Win32Usb.UnregisterDeviceNotification(m_formHandle);
        }
    }
}
