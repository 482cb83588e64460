using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Timers;

namespace IPOSysMonitorMimic
{
    /// <summary>
    /// A Class for sending and receiving data via a udp communication for Sys M protocol.
    /// The class sends traps on caller ID and call requests.
    /// All events received are stored in a buffered File.
    /// </summary>
    public class Communicator : IDisposable
    {
        /// <summary>
        /// A set of strings to be used to send requests.
        /// The strings are coded according to proper request codes and len as byte arrays.
        /// The data can be send throug UDP.
        /// </summary>
        private struct PacketStrings
        {
            /// <summary>
            /// Packet sends password trap for logins the into Sys M server
            /// </summary>
            public const string PASSWORD_PREFIX = "00000000000000040000029401";

            /// <summary>
            /// Packet sends flag options to apply on subsequent traps
            /// </summary>
            public const string FLAG_OPTIONS = "000000000000005e000000ac01ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff0101ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff01ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff01ffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff0100ffffffffffffffffffffffffffffffffffffffffffff00ffffffffffffffffff01";

            /// <summary>
            /// Packet keeps the subscription active
            /// </summary>
            public const string PULSE = "0000000000000006000002940100";

            /// <summary>
            /// Packet stops monitoring events.
            /// </summary>
            public const string STOP = "00000000000000050000000000000";
        }

        /// <summary>
        /// Sys M bitwise codes for sending commands for monitoring calls and call id.
        /// </summary>
        public static class CallTrapCodes
        {
            /// <summary>
            /// Sys M bitwise codes for triggering on caller id and calls
            /// </summary>
            public static string[] On = { "00000000000000010000021b0100", "0000000000000001000001af0100", "00000000000000010000027d0100", "0000000000000001000001fb0100" };

            /// <summary>
            /// Sys M bitwise codes for triggering off caller id and calls 
            /// </summary>
            public static string[] Off = { "00000000000000010000021b0100", "0000000000000001000001af0000", "00000000000000010000027d0000", "0000000000000001000001fb0100" };
        }

        /// <summary>
        /// Sys M bitwise codes for sending commands for monitoring trap events. 
        /// </summary>
        public static class TftpTrapCodes
        {
            /// <summary>
            /// Sys M bitwise codes for triggering on tftp events.
            /// </summary>
            public static string[] On = { "00000000000000010000021b0100", "0000000000000001000001a70100", "0000000000000001000001fb0100" };

            /// <summary>
            /// Sys M bitwise codes for triggering off tftp events.
            /// </summary>
            public static string[] Off = { "00000000000000010000021b0100", "0000000000000001000001a70000", "0000000000000001000001fb0100" };
        }

        /// <summary>
        /// Struct for storing call Events in a List.
        /// </summary>
        public struct CallEvents
        {
            public const string callId = "";
            public const string callingParty = "";
            public const string receivingParty = "";
            public const string startTime = "";
            public const string endTime = "";
        }

        // SysM confituration
        private const int SYSMON_PORT = 50794;

        /// <summary>
        /// The Application Directory
        /// </summary>
        private string ExePath = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

        /// <summary>
        /// The UDP client for sending and receiving data to IPO
        /// </summary>
        private UdpClient UdpClient = new UdpClient();

        /// <summary>
        /// The Address of the IPO
        /// </summary>
        private IPAddress ServerAddr;

        /// <summary>
        /// End Point value to receive trap events
        /// </summary>
        private IPEndPoint EndPoint;

        /// <summary>
        /// The SysM protocol password
        /// </summary>
        private string Password = null;

        public List<CallEvents> callEventsList = new List<CallEvents>();

        /// <summary>
        /// The file for storing logs
        /// </summary>
        private string _logEventsFile = null;

        /// <summary>
        /// date of the log
        /// </summary>
        private DateTime PrevDay = DateTime.Now;

        /// <summary>
        /// pulsing thread to keep the subscription active
        /// </summary>
        private System.Timers.Timer PulseTimer = new System.Timers.Timer(10000);

        /// <summary>
        /// The file write lock to ensure events are written with out interruption.
        /// </summary>
        private object FileWriteLock = new object();

        /// <summary>
        /// The file write lock to ensure no udp traffic stopped.
        /// </summary>
        private object UdpLock = new object();

        /// <summary>
        /// The file to store the events.
        /// </summary>
        private readonly string event_file_ = null;

        /// <summary>
        /// The file path extended to the execuble directory.
        /// </summary>
        private string EventFilePath;

        /// <summary>
        /// the interrupt bool to tell when to stop the monitoring process.
        /// </summary>
        private volatile bool interrupt;

        /// <summary>
        /// The todays date to be written in a log file.
        /// </summary>
        private string todaysDate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Communicator" /> class.
        /// </summary>
        /// <param name="server_addr">IPO Address</param>
        /// <param name="password">IPO password</param>
        /// <param name="event_file">File to store the events</param>
        /// <param name="event_file_log">Log file to store process of monitoring events</param>
        public Communicator(IPAddress server_addr, string password, string event_file = "callevents.txt", string event_file_log = "calleventslog.txt")
        {
            // Start appends event records to EventFilePath, so a relative name resolves against
            // the application directory.
            event_file_ = event_file;
            this.ServerAddr = server_addr;
            // The endpoint targets port 50794 on the given address, and Send uses it for every
            // outgoing datagram.
            this.EndPoint = new IPEndPoint(this.ServerAddr, SYSMON_PORT);
            this.Password = password;
            // The handler is attached once here, and Start only enables the timer, so calling
            // Start again adds no second handler.
            this.PulseTimer.Elapsed += new ElapsedEventHandler(this.OnPulseEvent);
            this.PrevDay = DateTime.Now;
            this._logEventsFile = event_file_log;
            this.EventFilePath = Path.Combine(this.ExePath, this.event_file_);
        }

        /// <summary>
        /// Stop monitoring all events and disabled pulse events.
        /// </summary>
        public void Stop()
        {
            // The loop in Start reads this flag only between datagrams. Receive blocks, so the
            // loop ends and STOP is sent only after the next datagram arrives.
            interrupt = true;
        }

        /// <summary>
        /// Start monitoring events for the provided IPO server.
        /// </summary>
        public void Start()
        {
            this.EndPoint = new IPEndPoint(this.ServerAddr, SYSMON_PORT);

            // Login comes first. The encoded password follows the prefix in the same datagram, and
            // one reply is read and dropped before any subscription packet is sent.
            this.Send(PacketStrings.PASSWORD_PREFIX + this.SysMEncrypt(this.Password));
            this.Receive();

            lock (this.FileWriteLock)
            {
                using (StreamWriter logfile = File.AppendText(this._logEventsFile))
                {
                    string todaysDate = DateTime.Now.ToString("M/d/yyyy");
                    string currentTime = DateTime.Now.ToString("h:mm:ss");
                    logfile.WriteLine(todaysDate + " " + currentTime + " Started");
                }
            }

            // Flag options go out before the On codes, and the On codes go out in array order.
            this.Send(PacketStrings.FLAG_OPTIONS);

            foreach (string s in CallTrapCodes.On)
            {
                this.Send(s);
            }

            // From here a pulse goes out every 10 seconds on a timer thread, running alongside the
            // receive loop below.
            this.PulseTimer.Enabled = true;
            Console.WriteLine("Before Started Listening on events");
            Console.WriteLine(interrupt);
            
            // Filters are tried in order and the first one found wins, so "CALL:" takes precedence
            // over "The phone" when both appear.
            string[] filter = { "CALL:", "The phone" };
            
            while (!interrupt)
            {
                Console.WriteLine("Before result");
                string result = this.Receive();
                Console.WriteLine("After result");
                // Cleaning happens before the search, so the index found applies to the cleaned
                // text that is written.
                result = this.RemoveJunk(result);
                Console.WriteLine(result);

                int index = -1;
                for (int i = 0; i < filter.Length; i++)
                {
                    index = result.IndexOf(filter[i]);
                    Console.WriteLine("Filters:");
                    Console.WriteLine(filter[i]);
                    if (index != -1)
                    {
                        break;
                    }
                }

                if (index != -1)
                {
                    // Everything before the matched marker is dropped. A datagram with neither
                    // marker is printed but never written to a file.
                    result = result.Substring(index);
                    Console.WriteLine(result);
                    lock (this.FileWriteLock)
                    {
                        using (StreamWriter sw = File.AppendText(this.EventFilePath))
                        {
                            sw.WriteLine(result);
                        }

                        using (StreamWriter logfile = File.AppendText(this._logEventsFile))
                        {
                            string todaysDate = DateTime.Now.ToString("M/d/yyyy");
                            string currentTime = DateTime.Now.ToString("h:mm:ss");
                            logfile.WriteLine(todaysDate + " " + currentTime + " " + result);
                        }
                    }
                }
            }

            this.PulseTimer.Enabled = false;
            this.Send(PacketStrings.STOP);
        }

        /// <summary>
        /// Update the stored date on a new day and send a pulse
        /// to keep the subscription active.
        /// </summary>
        /// <param name="sender">The sender of event</param>
        /// <param name="e">date reset event</param>
        private void OnPulseEvent(object sender, ElapsedEventArgs e)
        {
            // Only the calendar date is compared, so PrevDay moves on the first pulse after
            // midnight.
            if (this.PrevDay.Date < DateTime.Now.Date)
            {
                try
                {
                    this.PrevDay = DateTime.Now;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error during file backup: " + ex.Message);
                }
            }

            // A pulse is sent on every tick, whether or not the date changed.
            this.Send(PacketStrings.PULSE);
        }

        /// <summary>
        /// Encrypted the password provided.
        /// </summary>
        /// <param name="password">Password to be encrypted.</param>
        /// <returns>The password encrypted</returns>
        private string SysMEncrypt(string password)
        {
            // The output is the length as at least two hex digits, then each character shifted by
            // 13 plus its distance from the end. For example, "ab" gives 'a' 97+13+1=111 and 'b'
            // 98+13+0=111, so the result is "02" + "6F6F" = "026F6F". An empty password gives
            // "00".
            int passwordLength = password.Length;
            int j = passwordLength - 1;
            string passEncoded = string.Empty;

            foreach (char c in password)
            {
                passEncoded += this.CharToHexString(c, j);
                j--;
            }

            return passwordLength.ToString("X2") + passEncoded;
        }

        /// <summary>
        /// Convert character to hex string.
        /// </summary>
        /// <param name="c">The character to convert</param>
        /// <param name="j">Offset added to the character</param>
        /// <returns>Hexadecimal representation of character</returns>
        private string CharToHexString(char c, int j)
        {
            int value = Convert.ToInt32(c);

            // A sum over 127 wraps around to start again at 32, so 128 becomes 32 and 130 becomes
            // 34. "X" adds no padding, so a value under 16 would yield a single digit.
            value += 13 + j;
            if (value > 127)
            {
                value = 32 + (value - 127) - 1;
            }

            string valuestr = value.ToString("X");

            return valuestr;
        }

        /// <summary>
        /// re-format string removing invalid characters.
        /// </summary>
        /// <param name="result">string to verify</param>
        /// <returns>Cleaned up string</returns>
        private string RemoveJunk(string result)
        {
            // Inside the class, " -." is a range from space to period, so characters such as '!',
            // '#', '(' and '+' are kept too. Control characters, including NUL and line breaks,
            // are removed.
            return Regex.Replace(result, "[^a-zA-Z0-9 -.,:;]", "");
        }

        /// <summary>
        /// Send hex string as a udp data transmission
        /// </summary>
        /// <param name="data">The string to send in hexadecimal</param>
        public void Send(string data)
        {
            // Each pair of hex digits becomes one byte, and the whole packet goes out as one
            // datagram.
            byte[] vs = HexStringToByteArray(data);
            this.UdpClient.Send(vs, vs.Length, this.EndPoint);
        }

        /// <summary>
        /// Receive data using a udp protocol .
        /// </summary>
        /// <returns>Received string</returns>
        public string Receive()
        {
            Console.WriteLine("Doing something: ");
            // Receive overwrites this endpoint with the actual sender, so it does not limit which
            // host a datagram is accepted from.
            IPEndPoint remote = new IPEndPoint(this.ServerAddr, SYSMON_PORT);
            Console.WriteLine(this.ServerAddr);
            Console.WriteLine(remote.Port);
            // Blocks until a datagram arrives.
            byte[] vs = this.UdpClient.Receive(ref remote);
            Console.WriteLine("Data:");
            Console.WriteLine(System.Text.Encoding.Unicode.GetString(vs));

            // The bytes are read as UTF-16 little-endian, two per character.
            return System.Text.Encoding.Unicode.GetString(vs);
        }

        /// <summary>
        /// Convert hex string to bytes.
        /// </summary>
        /// <param name="hex">The hex string to convert</param>
        /// <returns>The byte conversion of the hex string.</returns>
        public static byte[] HexStringToByteArray(string hex)
        {
            // An odd trailing digit is ignored because the count is Length / 2. A non-hex digit
            // makes Convert.ToByte throw.
            int NumberChars = hex.Length / 2;
            byte[] bytes = new byte[NumberChars];
            using (var sr = new StringReader(hex))
            {
                for (int i = 0; i < NumberChars; i++)
                {
                    bytes[i] =
                      Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Destructor, stop monitoring
        /// </summary>
        ~Communicator()
        {
            // This only raises the stop flag, so a loop blocked in Receive keeps waiting.
            this.Stop();
        }

        /// <summary>
        /// Stops monitoring and disposes pulse timer.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
            // The timer is disposed after the flag is set, so no further pulses are scheduled once
            // stop is requested.
            this.PulseTimer.Dispose();
        }
    }
}
