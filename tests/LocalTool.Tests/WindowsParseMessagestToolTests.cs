/*
 * Checks that ParseMessages raises OnDeviceArrived once for WM_DEVICECHANGE with code 0x8000 and
 * OnDeviceRemoved once for code 0x8004. Another wParam or another message raises neither event.
 */
using LocalTool.Tools;
using System;
using Xunit;

namespace LocalTool.Tests
{
    public class WindowsParseMessagestToolTests
    {
        [Fact]
        public void RaisesOneArrivalAndOneRemoval_AndIgnoresOtherMessages()
        {
            int arrived = 0;
            int removed = 0;
            WindowsParseMessagestTool tool = new WindowsParseMessagestTool();
            tool.OnDeviceArrived += (s, e) => arrived++;
            tool.OnDeviceRemoved += (s, e) => removed++;
            tool.RegisterHandle(new IntPtr(0x1234));

            int message = Win32Usb.WM_DEVICECHANGE;
            tool.ParseMessages(ref message, new IntPtr(0x8000));
            tool.ParseMessages(ref message, new IntPtr(0x8004));
            // 0x0007 is another device-change code and 0x0010 another message, so neither may
            // change the counts.
            tool.ParseMessages(ref message, new IntPtr(0x0007));
            int other = 0x0010;
            tool.ParseMessages(ref other, new IntPtr(0x8000));

            Assert.Equal(1, arrived);
            Assert.Equal(1, removed);
            tool.Dispose();
        }
    }
}
