/*
 * Runs a device search on the loopback address, stores the replies in a SQLite table and deletes
 * one row, then confirms a single MAC and feeds two USB notifications to the message parser. Each
 * UDP round goes Init, Send, StartRec, and Init is repeated before the second request, as the
 * tests do in every round. The stored rows come from udp.Jsonlist once StartRec has returned.
 */
using LocalTool.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalTool.Example
{
    public class Device
    {
        public int No { get; set; }

        public string MAC { get; set; }

        public string TS { get; set; }
    }

    /// <summary>
    /// LocalTool.Example.exe [--aes] PORT MAC: searches the devices at 127.0.0.1:PORT, keeps them in
    /// a SQLite store, confirms MAC, and feeds a USB arrival and removal through the user32 stand-in.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool aes = args[0] == "--aes";
            int port = int.Parse(args[aes ? 1 : 0]);
            string mac = args[aes ? 2 : 1];
            EncryptionMode mode = aes ? EncryptionMode.AES : EncryptionMode.None;
            string state = "";

            UdpTool udp = new UdpTool();
            udp.SetEncryptionMode(mode);
            udp.OnDeviceSearched = json => Console.WriteLine($"found device {json.Index}: {json.MAC} at {json.TS}");
            udp.Init("127.0.0.1", port, "127.0.0.1", port + 1, ref state);
            udp.Send("{\"CMD\":\"S\"}");
            udp.StartRec(500);

            CDatabaseSqlite<Device> db = new CDatabaseSqlite<Device>();
            db.CreateNewDatabase();
            // Index is the running number UdpTool stamps on each new device ("1", "2" in the
            // tests), so int.Parse turns it into No; an Index that is not a number would throw
            // here.
            db.AddLcmData(udp.Jsonlist.Select(j => new Device { No = int.Parse(j.Index), MAC = j.MAC, TS = j.TS }).ToList());
            Print("stored", db.SelectLcmData());
            // MAC and TS stay null, which the tests show ClearDatabase leaves out of the match, so
            // No alone picks the row to remove.
            db.ClearDatabase(new Device { No = 1 });
            Print("after clearing device 1", db.SelectLcmData());

            string errstr = "";
            udp.Init("127.0.0.1", port, "127.0.0.1", port + 1, ref state);
            udp.Send("{\"CMD\":\"S\",\"MAC\":\"" + mac + "\"}");
            int confirmed = udp.StartRec(500, mac, ref errstr);
            Console.WriteLine($"confirm {mac}: {(confirmed == 1 ? "1" : errstr)}");

            WindowsParseMessagestTool usb = new WindowsParseMessagestTool();
            usb.OnDeviceArrived += (s, e) => Console.WriteLine("USB device arrived");
            usb.OnDeviceRemoved += (s, e) => Console.WriteLine("USB device removed");
            usb.RegisterHandle(new IntPtr(1));
            int message = Win32Usb.WM_DEVICECHANGE;
            // 0x8000 and 0x8004 are the Windows arrival and removal-complete codes; in the tests
            // they raise OnDeviceArrived and OnDeviceRemoved once each.
            usb.ParseMessages(ref message, new IntPtr(0x8000));
            usb.ParseMessages(ref message, new IntPtr(0x8004));
            usb.Dispose();
        }

        private static void Print(string title, IEnumerable<Device> devices)
        {
            Console.WriteLine(title + ":");
            foreach (Device device in devices)
            {
                Console.WriteLine($"  {device.No} {device.MAC} {device.TS}");
            }
        }
    }
}
