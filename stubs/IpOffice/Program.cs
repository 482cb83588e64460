// Stand-in for the IP Office PBX, for running ipolink on a machine without one; it is not the
// phone system. Usage: IpOffice <user> <password> <records file>. It listens on 127.0.0.1 until
// stopped: UDP 50794 (System Monitor) and TCP 50797 (DevLink3), and gives each subscribed client
// each line of the records file once, as one call record.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IpOfficeStandIn
{
    class Program
    {
        private const int SYSMON_PORT = 50794;
        private const int DEVLINK3_PORT = 50797;
        private const int PAUSE_MS = 200;

        private static readonly byte[] PasswordPrefix = Convert.FromHexString("00000000000000040000029401");
        private static readonly byte[] LastSubscriptionCode = Convert.FromHexString("0000000000000001000001fb0100");
        private static readonly byte[] Pulse = Convert.FromHexString("0000000000000006000002940100");
        private static readonly byte[] Stop = Convert.FromHexString("0000000000000005");
        private static readonly string[] KnownFlags = { "-CD2", "-SCN", "-SIPTrack", "-CMExtn", "-CONN", "-TEXT" };

        private static string user;
        private static string password;
        private static string[] records;

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: IpOffice <user> <password> <records file>");
                return;
            }
            user = args[0];
            password = args[1];
            records = File.ReadAllLines(args[2]).Where(line => line.Trim().Length > 0).ToArray();

            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, SYSMON_PORT));
            TcpListener listener = new TcpListener(IPAddress.Loopback, DEVLINK3_PORT);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() => ServeSystemMonitor(udp)).Start();
            Console.WriteLine("IP Office stand-in listening on 127.0.0.1: UDP {0}, TCP {1}", SYSMON_PORT, DEVLINK3_PORT);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeDevLink3(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// System Monitor over UDP: a login datagram, subscription codes, pulses and STOP.
        /// </summary>
        private static void ServeSystemMonitor(UdpClient udp)
        {
            ConcurrentDictionary<IPEndPoint, bool> loggedIn = new ConcurrentDictionary<IPEndPoint, bool>();
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = udp.Receive(ref from);
                IPEndPoint client = from;
                if (data.AsSpan().StartsWith(PasswordPrefix))
                {
                    bool matched = data.AsSpan(PasswordPrefix.Length).SequenceEqual(EncodeSysMonitorPassword(password));
                    loggedIn[client] = matched;
                    Send(udp, client, Encoding.Unicode.GetBytes(matched ? "Login accepted" : "Login refused"));
                }
                else if (data.AsSpan().SequenceEqual(LastSubscriptionCode) && loggedIn.TryGetValue(client, out bool matched) && matched)
                {
                    new Thread(() =>
                    {
                        foreach (string record in records)
                        {
                            if (!loggedIn.ContainsKey(client))
                            {
                                return;
                            }
                            Send(udp, client, Encoding.Unicode.GetBytes(record));
                            Thread.Sleep(PAUSE_MS);
                        }
                    }) { IsBackground = true }.Start();
                }
                else if (data.AsSpan().StartsWith(Pulse))
                {
                    Send(udp, client, Pulse);
                }
                else if (data.AsSpan().StartsWith(Stop))
                {
                    loggedIn.TryRemove(client, out _);
                }
            }
        }

        private static void Send(UdpClient udp, IPEndPoint client, byte[] datagram)
        {
            lock (udp)
            {
                udp.Send(datagram, datagram.Length, client);
            }
        }

        /// <summary>
        /// The password as a System Monitor client encodes it: its length, then each character
        /// raised by 13 plus its distance from the end, wrapping past 127 back to 32.
        /// </summary>
        private static byte[] EncodeSysMonitorPassword(string text)
        {
            byte[] encoded = new byte[text.Length + 1];
            encoded[0] = (byte)text.Length;
            for (int i = 0; i < text.Length; i++)
            {
                int value = text[i] + 13 + (text.Length - 1 - i);
                encoded[i + 1] = (byte)(value > 127 ? value - 96 : value);
            }
            return encoded;
        }

        /// <summary>
        /// DevLink3 over TCP. A frame is 0x49, a 2-byte length of the whole frame, the 4-byte
        /// packet type, a 4-byte request id and the body, all numbers big-endian.
        /// </summary>
        private static void ServeDevLink3(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] challenge = null;
                bool authenticated = false;
                byte[] header = new byte[3];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(header);
                        byte[] frame = new byte[(header[1] << 8) | header[2]];
                        header.CopyTo(frame, 0);
                        stream.ReadExactly(frame, 3, frame.Length - 3);
                        string type = Convert.ToHexString(frame, 3, 4);
                        string requestId = Convert.ToHexString(frame, 7, 4);
                        if (type == "002A0001")
                        {
                            SendFrame(stream, "802A0001" + requestId + "00000000" + "00000000");
                        }
                        else if (type == "00300001" && BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(11)) == 1)
                        {
                            string name = ReadText(frame, 15);
                            if (name == user)
                            {
                                challenge = RandomNumberGenerator.GetBytes(16);
                                SendFrame(stream, "80300001" + requestId + "00000002" + "00000010" + Convert.ToHexString(challenge));
                            }
                            else
                            {
                                SendFrame(stream, "80300001" + requestId + "80000041");
                            }
                        }
                        else if (type == "00300001")
                        {
                            byte[] secret = new byte[16];
                            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                            Array.Copy(passwordBytes, secret, Math.Min(passwordBytes.Length, secret.Length));
                            authenticated = challenge != null && frame.Length >= 39
                                && frame.AsSpan(19, 20).SequenceEqual(SHA1.HashData(challenge.Concat(secret).ToArray()));
                            SendFrame(stream, "80300001" + requestId + (authenticated
                                ? "00000000" + "007D0001" + TextField("IP Office stand-in")
                                : "80000041"));
                        }
                        else if (type == "00300011")
                        {
                            string flags = ReadText(frame, 13);
                            if (!authenticated)
                            {
                                SendFrame(stream, "80300011" + requestId + "80000041");
                            }
                            else if (flags.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(flag => !KnownFlags.Contains(flag)))
                            {
                                SendFrame(stream, "80300011" + requestId + "80000021");
                            }
                            else
                            {
                                SendFrame(stream, "80300011" + requestId + "00000000" + TextField(flags));
                                SendEvents(stream);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // The client went away, or sent a frame too short for its type.
                }
            }
        }

        /// <summary>
        /// Each record as an Event frame: the PBX address, a counter, the Delta2 tuple code and
        /// the record as UTF-16 big-endian ending in 0x0000, after its 2-byte length.
        /// </summary>
        private static void SendEvents(NetworkStream stream)
        {
            int counter = 0;
            foreach (string record in records)
            {
                byte[] text = Encoding.BigEndianUnicode.GetBytes(record + "\0");
                counter++;
                SendFrame(stream, "10300011" + "7F000001" + counter.ToString("X8") + "00760002"
                    + text.Length.ToString("X4") + Convert.ToHexString(text));
            }
        }

        /// <summary>
        /// A 2-byte length including the NUL, then the text as UTF-8 ending in a NUL byte.
        /// </summary>
        private static string TextField(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            return bytes.Length.ToString("X4") + Convert.ToHexString(bytes);
        }

        private static void SendFrame(NetworkStream stream, string payloadHex)
        {
            byte[] payload = Convert.FromHexString(payloadHex);
            byte[] frame = new byte[3 + payload.Length];
            frame[0] = 0x49;
            frame[1] = (byte)(frame.Length >> 8);
            frame[2] = (byte)frame.Length;
            payload.CopyTo(frame, 3);
            stream.Write(frame);
            // The client reads one frame per read, so frames go out apart.
            Thread.Sleep(PAUSE_MS);
        }

        private static string ReadText(byte[] frame, int offset)
        {
            int end = Array.IndexOf(frame, (byte)0, offset);
            return Encoding.UTF8.GetString(frame, offset, (end < 0 ? frame.Length : end) - offset);
        }
    }
}
