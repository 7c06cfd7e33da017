// Stand-in for the devices on the network that answer UdpTool, which are not to be had here.
using LocalTool.Tools;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// DeviceStandIn.exe [--aes] PORT MAC [MAC...] listens on 127.0.0.1:PORT until it is stopped,
    /// and answers each request once for each MAC, in the order given.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool aes = args[0] == "--aes";
            string[] rest = aes ? args.Skip(1).ToArray() : args;
            int port = int.Parse(rest[0]);
            string[] macs = rest.Skip(1).ToArray();
            AESSystem aesTool = new AESSystem();
            Encoding encoding = Encoding.GetEncoding("gb2312");
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            using (UdpClient replier = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Console.WriteLine($"listening on 127.0.0.1:{port}{(aes ? " (AES)" : "")} for {string.Join(", ", macs)}");
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = listener.Receive(ref sender);
                    string text = (aes ? aesTool.DecryptStringFromBytes_Aes(request) : encoding.GetString(request)).Split('\0')[0];
                    Console.WriteLine($"{sender}: {text}");
                    JsonTool json = new JsonTool();
                    bool valid = json.GetJsonString(text, ref json) == 1 && !string.IsNullOrEmpty(json.CMD);
                    foreach (string mac in macs)
                    {
                        string reply;
                        if (!valid)
                        {
                            reply = JsonConvert.SerializeObject(new { CMD = "E", MAC = mac, Status_Info = "请求不是有效的命令" });
                        }
                        else if (string.IsNullOrEmpty(json.MAC) || json.MAC == mac)
                        {
                            reply = JsonConvert.SerializeObject(new { CMD = "O", MAC = mac });
                        }
                        else
                        {
                            continue;
                        }

                        byte[] bytes = aes ? aesTool.EncryptStringToBytes_Aes(reply) : encoding.GetBytes(reply);
                        replier.Send(bytes, bytes.Length, sender);
                    }
                }
            }
        }
    }
}
