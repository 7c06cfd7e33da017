/*
 * Sends text or bytes to one UDP peer and collects JSON replies for a fixed time. Init binds a
 * socket to the listen address and connects it to the remote one for sending, and also opens a
 * UdpClient on the listen port for receiving. StartRec runs Rec on a background thread, blocks for
 * the timeout and then tears everything down through DisposeUdp, so Init must run again before the
 * next exchange. Rec decodes each datagram, parses it into the shared json object and files it
 * into Jsonlist or Jsonerrorlist by its CMD, skipping MACs already present.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LocalTool.Tools
{
    public class UdpTool
    {
        private EncryptionMode _encryptionMode = EncryptionMode.None;

        private Socket socketClient;

        /// <summary>
        /// Rec replaces this array with each received datagram, so its size of 500 only matters for
        /// the zeroing in StartRec.
        /// </summary>
        private byte[] receivebyte = new byte[500];

        private UdpClient udpClient;

        private Thread thread;

        /// <summary>
        /// Marked volatile so that the loop in Rec sees the false written by DisposeUdp on another
        /// thread.
        /// </summary>
        private volatile bool isBeginThread;

        /// <summary>
        /// Every datagram is parsed into this one field, and SaveJsonList adds whatever it refers
        /// to at that moment to a list.
        /// </summary>
        private JsonTool json = new JsonTool();

        public ObservableCollection<JsonTool> Jsonlist { get; private set; } = new ObservableCollection<JsonTool>();

        public ObservableCollection<JsonTool> Jsonerrorlist { get; private set; } = new ObservableCollection<JsonTool>();

        private AESSystem aesTool = new AESSystem();

        public string RecString { get; private set; }

        public Action<JsonTool> OnDeviceSearched;

        /// <summary>
        /// Returns 1 on success, or at once when a socket already exists. Returns -1 on failure
        /// with the exception message in statestr, after both sockets are closed and nulled so that
        /// a later call starts over.
        /// </summary>
        public int Init(string remotIP, int remotePort, string listenIP, int listenPort, ref string statestr)
        {
            try
            {
                if (socketClient == null)
                {
                    socketClient = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Binding before Connect fixes the local address and port that the peer sees
                    // as the sender.
                    socketClient.Bind(new IPEndPoint(IPAddress.Parse(listenIP), listenPort));
                    socketClient.Connect(IPAddress.Parse(remotIP), remotePort);
                    udpClient = new UdpClient(listenPort);
                }
            }
            catch (Exception e)
            {
                LogHelp.WriteErrorLog(e);
                if (socketClient != null)
                {
                    if (socketClient.Connected)
                    {
                        socketClient.Shutdown(SocketShutdown.Both);
                    }

                    socketClient.Close();
                }

                if (udpClient != null)
                {
                    if (udpClient.Client.Connected)
                    {
                        udpClient.Client.Shutdown(SocketShutdown.Both);
                    }

                    udpClient.Close();
                    udpClient = null;
                }

                statestr = e.Message;
                socketClient = null;
                return -1;
            }

            return 1;
        }

        public void SetEncryptionMode(EncryptionMode mode)
        {
            _encryptionMode = mode;
        }

        /// <summary>
        /// Encodes with AES or as GB2312 text according to the mode. Returns -1 if encoding or
        /// sending throws, which includes a call made before Init.
        /// </summary>
        public int Send(string msg)
        {
            try
            {
                byte[] bytes = null;
                switch (_encryptionMode)
                {
                    case EncryptionMode.AES:
                        bytes = aesTool.EncryptStringToBytes_Aes(msg);
                        break;
                    case EncryptionMode.None:
                        bytes = Encoding.GetEncoding("gb2312").GetBytes(msg);
                        break;
                }

                socketClient.Send(bytes);
            }
            catch (Exception)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Sends the bytes unchanged, whatever the encryption mode.
        /// </summary>
        public int Send(byte[] SendBytes)
        {
            try
            {
                socketClient.Send(SendBytes);
            }
            catch (Exception)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Returns -1 when neither list received anything or an exception occurs, and 1 otherwise.
        /// A call made while thread is still set returns 1 without receiving.
        /// </summary>
        public int StartRec(int timeout_ms)
        {
            try
            {
                if (thread == null)
                {
                    RecString = "";
                    // Resets the results of the previous round so that old replies are not counted
                    // again.
                    for (int i = 0; i < receivebyte.Length; i++)
                    {
                        receivebyte[i] = 0;
                    }

                    Jsonlist.Clear();
                    Jsonerrorlist.Clear();
                    thread = new Thread(Rec);
                    isBeginThread = true;
                    thread.Start();
                    // Rec loops until isBeginThread is cleared, so the caller blocks for the full
                    // timeout_ms.
                    thread.Join(timeout_ms);
                    // Closes both sockets and stops the thread, so Init must run before the next
                    // send or receive.
                    DisposeUdp();
                    if (Jsonlist.Count == 0 && Jsonerrorlist.Count == 0)
                    {
                        return -1;
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Returns 1 only when a normal reply has an HN equal to this machine's DNS host name and
        /// the given MAC. An error reply with that HN is checked first, and its Status_Info goes to
        /// errstr. Otherwise errstr gets a fixed message for no reply or no match.
        /// </summary>
        public int StartRec(int timeout_ms, string mac, ref string errstr)
        {
            try
            {
                if (thread == null)
                {
                    RecString = "";
                    for (int i = 0; i < receivebyte.Length; i++)
                    {
                        receivebyte[i] = 0;
                    }

                    Jsonlist.Clear();
                    Jsonerrorlist.Clear();
                    thread = new Thread(Rec);
                    isBeginThread = true;
                    thread.Start();
                    thread.Join(timeout_ms);
                    DisposeUdp();
                    if (Jsonlist.Count == 0 && Jsonerrorlist.Count == 0)
                    {
                        errstr = "无回复";
                        return -1;
                    }

                    for (int i = 0; i < Jsonerrorlist.Count; i++)
                    {
                        if (Jsonerrorlist[i].HN == Dns.GetHostName())
                        {
                            errstr = Jsonerrorlist[i].Status_Info;
                            return -1;
                        }
                    }

                    for (int i = 0; i < Jsonlist.Count; i++)
                    {
                        if (Jsonlist[i].HN == Dns.GetHostName() && Jsonlist[i].MAC == mac)
                        {
                            return 1;
                        }
                    }

                    errstr = "收到的信息不一致";
                    return -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }

            // Reached only when a previous thread is still set, so such a call returns -1 without
            // receiving.
            return -1;
        }

        /// <summary>
        /// Clears isBeginThread first so that Rec leaves its loop, then closes both sockets and
        /// aborts the thread. Each part is null-checked and errors are swallowed, so repeated calls
        /// and the call from the finalizer do not throw.
        /// </summary>
        public void DisposeUdp()
        {
            try
            {
                if (socketClient != null)
                {
                    isBeginThread = false;
                    if (socketClient.Connected)
                    {
                        socketClient.Shutdown(SocketShutdown.Both);
                    }

                    socketClient.Close();
                    socketClient = null;
                }

                if (udpClient != null)
                {
                    if (udpClient.Client.Connected)
                    {
                        udpClient.Client.Shutdown(SocketShutdown.Both);
                    }

                    udpClient.Close();
                    udpClient = null;
                }

                if (thread != null)
                {
                    thread.Abort();
                    thread = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Rec()
        {
            // Receive overwrites remoteEP with each sender's address, so 8088 is only a starting
            // value.
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 8088);
            while (isBeginThread)
            {
                try
                {
                    // Polls Available with a 1 ms sleep instead of blocking in Receive, so the
                    // loop can notice when isBeginThread is cleared.
                    if (udpClient.Available > 0)
                    {
                        receivebyte = udpClient.Receive(ref remoteEP);
                        switch (_encryptionMode)
                        {
                            case EncryptionMode.AES:
                                // In either mode, the text after the first NUL character is cut
                                // off.
                                RecString = aesTool.DecryptStringFromBytes_Aes(receivebyte).Split('\0')[0];
                                break;
                            case EncryptionMode.None:
                                RecString = Encoding.GetEncoding("gb2312").GetString(receivebyte).Split('\0')[0];
                                break;
                        }

                        // Only replies for which GetJsonString returns 1 are filed. CMD "O" goes
                        // to Jsonlist and "E" to Jsonerrorlist, and any other CMD is dropped.
                        if (json.GetJsonString(RecString, ref json) == 1)
                        {
                            if (json.CMD == "O")
                            {
                                // A MAC already in the list is ignored, so each device appears at
                                // most once per list per round, even if it answers repeatedly.
                                bool found = false;
                                foreach (JsonTool item in Jsonlist)
                                {
                                    if (item.MAC == json.MAC)
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    SaveJsonList(Jsonlist);
                                }
                            }
                            else if (json.CMD == "E")
                            {
                                bool found = false;
                                foreach (JsonTool item in Jsonerrorlist)
                                {
                                    if (item.MAC == json.MAC)
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    SaveJsonList(Jsonerrorlist);
                                }
                            }
                        }
                    }

                    // Any receive or parse error is dropped, and polling continues.
                    Thread.Sleep(1);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Stamps this host's name where the reply carries none, the local time and a 1-based index
        /// (Count + 1), then notifies OnDeviceSearched before adding. The handler runs on the
        /// receive thread.
        /// </summary>
        private void SaveJsonList(ObservableCollection<JsonTool> jsonlist)
        {
            json.HN = json.HN ?? Dns.GetHostName();
            json.TS = DateTime.Now.ToString("yyyy/MM/dd") + " " + DateTime.Now.ToString("HH:mm:ss");
            json.Index = (jsonlist.Count + 1).ToString();
            OnDeviceSearched?.Invoke(json);
            jsonlist.Add(json);
        }

        private void DisposeThread()
        {
            try
            {
                isBeginThread = false;
                if (thread != null)
                {
                    thread.Abort();
                    thread = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the sockets and stops the thread if the object is collected while they are still
        /// open.
        /// </summary>
        ~UdpTool()
        {
            DisposeUdp();
        }
    }
}
