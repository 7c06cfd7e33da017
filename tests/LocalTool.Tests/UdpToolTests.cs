/*
 * Tests UdpTool against DeviceStandIn.exe, run as a child process on a free loopback port. The
 * cases are search rounds in plain and AES mode, confirmation of one MAC, and a failing Init.
 * WithDevices starts and kills the device process and hands the body a UdpTool plus an init
 * function. That function runs Init again with a new local port, and every round calls it before
 * Send and StartRec.
 */
using LocalTool.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LocalTool.Tests
{
    public class UdpToolTests
    {
        private static int FreePort()
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Starts the device stand-in on a free port, runs body with a UdpTool set up for it, and
        /// stops the stand-in.
        /// </summary>
        private static void WithDevices(string args, Action<UdpTool, Func<int>> body)
        {
            int port = FreePort();
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStandIn.exe"), args.Replace("PORT", port.ToString()))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process devices = Process.Start(info))
            {
                try
                {
                    // DeviceStandIn prints its first line only after binding its port, so reading
                    // that line waits until requests can be received.
                    devices.StandardOutput.ReadLine();
                    UdpTool udp = new UdpTool();
                    body(udp, () =>
                    {
                        string state = "";
                        return udp.Init("127.0.0.1", port, "127.0.0.1", FreePort(), ref state);
                    });
                }
                finally
                {
                    // DeviceStandIn loops until it is stopped, so it is killed here, also when the
                    // body fails an assertion.
                    devices.Kill();
                }
            }
        }

        private static void SearchRound(string args, EncryptionMode mode)
        {
            WithDevices(args, (udp, init) =>
            {
                List<string> seen = new List<string>();
                udp.OnDeviceSearched = json => seen.Add(json.Index);
                udp.SetEncryptionMode(mode);
                Assert.Equal(1, init());
                Assert.Equal(1, udp.Send("{\"CMD\":\"S\"}"));
                Assert.Equal(1, udp.StartRec(500));

                // AA:01 answers twice, yet Jsonlist keeps it once in arrival order. The handler
                // fires only for the two new devices, which get Index 1 and 2.
                Assert.Equal(new[] { "AA:01", "BB:02" }, udp.Jsonlist.Select(j => j.MAC));
                Assert.Equal(new[] { "1", "2" }, seen);
                Assert.All(udp.Jsonlist, j => Assert.Equal(Dns.GetHostName(), j.HN));
                Assert.All(udp.Jsonlist, j => Assert.False(string.IsNullOrEmpty(j.TS)));
                Assert.Empty(udp.Jsonerrorlist);
            });
        }

        [Fact]
        public void SearchRound_KeepsEachDeviceOnce()
        {
            SearchRound("PORT AA:01 BB:02 AA:01", EncryptionMode.None);
        }

        [Fact]
        public void SearchRound_InAesMode()
        {
            SearchRound("--aes PORT AA:01 BB:02 AA:01", EncryptionMode.AES);
        }

        [Fact]
        public void Confirmation_ByMac()
        {
            WithDevices("PORT AA:01 BB:02", (udp, init) =>
            {
                string err = "";
                init();
                udp.Send("{\"CMD\":\"S\",\"MAC\":\"BB:02\"}");
                // Only BB:02 answers a request that names it, so StartRec with that MAC returns 1.
                Assert.Equal(1, udp.StartRec(500, "BB:02", ref err));

                init();
                udp.Send("{\"CMD\":\"S\",\"MAC\":\"CC:03\"}");
                // No listed device is CC:03, so nothing answers, and err gets the no-reply text.
                Assert.Equal(-1, udp.StartRec(500, "CC:03", ref err));
                Assert.Equal("无回复", err);

                init();
                udp.Send("{\"CMD\":\"S\"}");
                // Without a MAC both devices answer, but neither is CC:03, which gives a different
                // error text.
                Assert.Equal(-1, udp.StartRec(500, "CC:03", ref err));
                Assert.Equal("收到的信息不一致", err);

                init();
                udp.Send("no json");
                Assert.Equal(-1, udp.StartRec(500, "AA:01", ref err));
                // Unparsable text gets a CMD E reply with a Status_Info text from DeviceStandIn,
                // and err is expected to carry that exact text.
                Assert.Equal("请求不是有效的命令", err);
            });
        }

        [Fact]
        public void Init_WithNoIpAddress_FailsAndLogs()
        {
            string state = "";
            string log = Path.Combine("Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // The first argument is no IP address, so Init returns -1. state is expected to be
            // non-empty and to appear in the day's file under Log.
            Assert.Equal(-1, new UdpTool().Init("no.such.address", 1, "127.0.0.1", FreePort(), ref state));
            Assert.False(string.IsNullOrEmpty(state));
            Assert.Contains(state, File.ReadAllText(log));
        }
    }
}
