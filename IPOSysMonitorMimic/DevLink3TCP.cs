/*
 * Logs in to a remote system over TCP port 50797, subscribes to its events and appends each call
 * record it receives to an event file. Connect or TestPkt first calls StartComms, which opens the
 * TcpClient and starts a background thread running Receive. That thread reads packets and reacts
 * by header code: it answers the login challenge, sends the event request once login passes, and
 * hands event packets to DataProccesing. pendingRequest carries the request id of the last login
 * or event request so that login replies can be matched to it. SetText writes console and log
 * output under FileWriteLock, which the event-file writes in Connect, TestPkt, Receive and
 * DataProccesing also take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace IPOSysMonitorMimic
{
    class DevLink3TCP
    {
        /// <summary>
        /// Header codes that ParseHeader compares against bytes 3 to 6 of each packet. Each reply
        /// code is its request code with the top bit set, so a Test of 002A0001 is answered as
        /// TestR 802A0001. Event, 10300011, marks an event pushed by the server rather than a
        /// reply. ParseDelta2 compares EventDelta2 against bytes 15 to 18.
        /// </summary>
        public static class PacketTypes
        {
            public static string Test
            {
                get
                {
                    return "002A0001";
                }
            }
            public static string TestR
            {
                get
                {
                    return "802A0001";
                }
            }
            public static string Authenticate
            {
                get
                {
                    return "00300001";
                }
            }
            public static string AuthenticateR
            {
                get
                {
                    return "80300001";
                }
            }
            public static string EventRequest
            {
                get
                {
                    return "00300011";
                }
            }
            public static string EventRequestR
            {
                get
                {
                    return "80300011";
                }
            }
            public static string Event
            {
                get
                {
                    return "10300011";
                }
            }
            public static string EventDelta3
            {
                get
                {
                    return "00760001";
                }
            }
            public static string EventDelta2
            {
                get
                {
                    return "00760002";
                }
            }
        }

        /// <summary>
        /// Result codes that ParseResponse compares against bytes 11 to 14 of a reply. Challenge
        /// and Pass are the codes that make Receive send a follow-up packet.
        /// </summary>
        public static class Response
        {
            public static string Pass
            {
                get
                {
                    return "00000000";
                }
            }
            public static string Fail
            {
                get
                {
                    return "80000041";
                }
            }
            public static string Exceeded
            {
                get
                {
                    return "80000042";
                }
            }
            public static string RetryLater
            {
                get
                {
                    return "80000043";
                }
            }
            public static string LicenseMiss
            {
                get
                {
                    return "80000044";
                }
            }
            public static string UnknownFlag
            {
                get
                {
                    return "80000021";
                }
            }
            public static string InsufficientLicense
            {
                get
                {
                    return "80000021";
                }
            }
            public static string Challenge
            {
                get
                {
                    return "00000002";
                }
            }
        }

        /// <summary>
        /// TCP port that StartComms connects to; the host is taken from the address string _ipAdd.
        /// </summary>
        private const int ipoport = 50797;
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Thread running Receive. Null means no connection is open, and StartComms only connects
        /// while it is null.
        /// </summary>
        private Thread background;
        private IPAddress _IP;
        private string EventFilePath;
        private string todaysDate;
        /// <summary>
        /// Request id of the last login or event request sent. Receive handles an AuthenticateR
        /// reply only when that reply's id equals this value.
        /// </summary>
        private string pendingRequest;
        private static bool interrupt;
        private string _User = string.Empty;
        private string _Pass = string.Empty;
        private string _FileEvent = string.Empty;
        private string _logEventsFile = string.Empty;
        private string _ipAdd = string.Empty;
        private object FileWriteLock = new object();
        private object UdpLock = new object();
        private string ExePath = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        /// <summary>
        /// Only the event file name is joined to the application directory. The log file name is
        /// used as given, so a relative log path resolves against the process's current directory.
        /// </summary>
        public DevLink3TCP(IPAddress iPAddres,string ipAddressStr, string user, string password, string event_file = "callevents.txt", string event_file_log = "calleventslog.txt")
        {
            this._IP = iPAddres;
            this._ipAdd = ipAddressStr;
            this._User = user;
            this._Pass = password;
            this._FileEvent = event_file;
            this._logEventsFile = event_file_log;
            this.EventFilePath = Path.Combine(this.ExePath, this._FileEvent);
        }

        private delegate void SetTextCallback(string text);
        /// <summary>
        /// Echoes the text to the console and appends it to the log file after the date and time.
        /// The lock keeps lines from concurrent callers apart, and the file is opened and closed on
        /// every call.
        /// </summary>
        private void SetText(string text)
        {
            Console.WriteLine(text);
            lock (this.FileWriteLock)
            {
                using (StreamWriter logfile = File.AppendText(this._logEventsFile))
                {
                    string todaysDate = DateTime.Now.ToString("M/d/yyyy");
                    string currentTime = DateTime.Now.ToString("h:mm:ss");
                    logfile.WriteLine(todaysDate + currentTime + text);
                }
            }
        }

        public void Receive()
        {
            // The buffer is cleared before every read, so parsing the full 1024 bytes below sees
            // nothing of an earlier, longer packet.
            byte[] Data = new byte[1024];
            this.SetText("Thread started working");

            while (true)
            {
                string currentTime = DateTime.Now.ToString("h:mm:ss");
                this.SetText("Thread still working");

                int lenData = 0;
                Array.Clear(Data, 0, Data.Length);
                try
                {
                    // Read returns whatever bytes are available, up to 1024; TCP keeps no message
                    // boundaries. The parsing below reads fixed offsets in the whole buffer.
                    lenData = stream.Read(Data, 0, Data.Length);
                }
                catch
                {
                    this.SetText("Cx Lost");
                    // Clearing the thread reference lets StartComms open a new connection and
                    // start a new receive thread, which takes over from this one.
                    client.Close();
                    background = null;
                    this.StartComms();
                }

                // Nothing was read: the PBX closed the connection or the read failed, so this
                // thread ends.
                if (lenData == 0)
                {
                    return;
                }

                // Logs all 1024 bytes as hex, so the cleared tail after lenData shows as zeros.
                this.SetText("R: " + BitConverter.ToString(Data, 0).Replace("-", String.Empty));
                // Decoded as UTF-16 only for the log line below.
                string result = Encoding.Unicode.GetString(Data);

                this.SetText("Parse header: " + ParseHeader(Data));

                this.SetText("Before processing: " + result);

                // Login replies are acted on only when the request id matches pendingRequest and
                // more than 16 bytes arrived, which covers the response code at bytes 11 to 14.
                if (ParseHeader(Data) == PacketTypes.AuthenticateR && ParseRequestID(Data) == pendingRequest && lenData > 16)
                {
                    if (ParseResponse(Data) == Response.Challenge)
                    {
                        // Answers the challenge with a new Authenticate packet that carries the
                        // challenge bytes and the password. Its request id replaces pendingRequest
                        // so the next AuthenticateR is matched to it.
                        Packet p = new Packet(PacketTypes.Authenticate, GetChallenge(Data), this._Pass);
                        p.BuildBuffer();
                        pendingRequest = p.requestid;
                        stream.Write(p.Bytes, 0, p.Bytes.Length);
                        this.SetText("ChallengeS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", String.Empty));
                    }

                    else if (ParseResponse(Data) == Response.Fail)
                    {
                        this.SetText("Authentication failed.");
                    }

                    else if (ParseResponse(Data) == Response.Pass)
                    {
                        this.SetText("Authenticate succeeded.");
                        // Once login passes, this subscribes with the flag string -CD2; the
                        // EventRequestR reply is handled further down.
                        Packet p = new Packet(PacketTypes.EventRequest, "-CD2");
                        p.BuildBuffer();
                        pendingRequest = p.requestid;
                        stream.Write(p.Bytes, 0, p.Bytes.Length);
                        this.SetText("EventS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", String.Empty));
                    }
                    else if (ParseResponse(Data) == Response.Exceeded)
                    {
                        this.SetText("Authentication Limits Exeeded.");
                    }

                    else if (ParseResponse(Data) == Response.RetryLater)
                    {
                        this.SetText("Authentication Retry Later.");
                    }

                    else if (ParseResponse(Data) == Response.LicenseMiss)
                    {
                        this.SetText("Authentication License Missing.");
                    }
                }

                // Reply to the packet sent by TestPkt; it is only logged.
                if (ParseHeader(Data) == PacketTypes.TestR)
                {
                    this.SetText("Test responded.");
                }

                // Reply to the event subscription; a Pass writes a Started line to the log file.
                if (ParseHeader(Data) == PacketTypes.EventRequestR)
                {
                    if (ParseResponse(Data) == Response.UnknownFlag)
                    {
                        this.SetText("Event register: Unknown Flag string.");
                    }

                    else if (ParseResponse(Data) == Response.Pass)
                    {
                        this.SetText("Event register: success.");
                        lock (this.FileWriteLock)
                        {
                            using (StreamWriter logfile = File.AppendText(_logEventsFile))
                            {
                                string todaysDate = DateTime.Now.ToString("M/d/yyyy");
                                currentTime = DateTime.Now.ToString("h:mm:ss");
                                logfile.WriteLine(todaysDate + " " + currentTime + " Started");
                            }
                        }

                        this.SetText("Event register: success.");
                    }

                    else if (ParseResponse(Data) == Response.InsufficientLicense)
                    {
                        this.SetText("Event register: Insufficient License.");
                    }
                }

                // Event pushed by the server. Only packets whose bytes 15 to 18 equal EventDelta2
                // are split into records.
                if (ParseHeader(Data) == PacketTypes.Event)
                {
                    this.SetText("EDevlink3 Event received.");
                    if (ParseDelta2(Data) == PacketTypes.EventDelta2)
                    {
                        this.SetText("Delta2 Data Received - > Started Processing Data");
                        this.DataProccesing(Data);
                    }
                    else
                    {
                        this.SetText("Data Received - > Not EventDelta2");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the connection if needed and sends the first Authenticate packet with the user
        /// name. The rest of the login runs in Receive as replies arrive. If StartComms returns
        /// false, nothing is sent.
        /// </summary>
        public void Connect()
        {
            if(StartComms())
            {
                Packet p = new Packet(PacketTypes.Authenticate, _User);
                p.BuildBuffer();
                this.pendingRequest = p.requestid;
                stream.Write(p.Bytes, 0, p.Bytes.Length);
                this.SetText("ConnectS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", string.Empty));
                lock(this.FileWriteLock)
                {
                    using (StreamWriter sw = File.AppendText(this.EventFilePath))
                    {
                        sw.WriteLine("ConnectS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Sends a Test packet without changing pendingRequest; Receive logs the TestR reply.
        /// </summary>
        public void TestPkt()
        {
            if(StartComms())
            {
                Packet p = new Packet(PacketTypes.Test);
                p.BuildBuffer();
                stream.Write(p.Bytes, 0, p.Bytes.Length);
                this.SetText("TestS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", String.Empty));
                lock (this.FileWriteLock)
                {
                    using (StreamWriter sw = File.AppendText(this.EventFilePath))
                    {
                        sw.WriteLine("TestS: " + BitConverter.ToString(p.Bytes, 0).Replace("-", String.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true without reconnecting when a receive thread already exists. Otherwise it
        /// opens the client and the stream before starting Receive, because Receive reads from
        /// stream at once. A failure to connect returns false and leaves background null.
        /// </summary>
        private bool StartComms()
        {
            bool returnStatus = true;
            if (background == null)
            {
                this.SetText("Attempting establish connection.");
                try
                {
                    client = new TcpClient(_ipAdd, ipoport);
                    stream = client.GetStream();
                    background = new Thread(Receive);
                    background.Start();
                    returnStatus = true;
                    this.SetText("Connected \r\n");
                    using (StreamWriter sw = File.AppendText(this.EventFilePath))
                    {
                        sw.WriteLine("Connected \r\n");
                    }
                }
                catch
                {
                    this.SetText("Could not connect.");
                    returnStatus = false;
                }
            }
            return returnStatus;
        }

        /// <summary>
        /// Splits one event packet into records, each starting at a CALL: or The phone marker, and
        /// appends them to the event file. The buffer is decoded as UTF-16 and filtered by
        /// RemoveJunk, so the zero bytes after the packet decode to U+0000 and are removed. When no
        /// marker is found, the text is only logged.
        /// </summary>
        private void DataProccesing(byte[] Data)
        {
            string str = Encoding.Unicode.GetString(Data);
            str = RemoveJunk(str);
            this.SetText("Data Processing: " + str);

            List<int> ocurrences = ReturnOcurrenceIndex(str);
            // Commas are counted across the whole decoded packet, not per record, so every CALL:S
            // record in one packet sees the same count.
            int numberOfComma = OccurrenceCommaInStr(str);

            if (ocurrences.Count > 0)
            {
                for (int i = 0; i < ocurrences.Count; i++)
                {
                    int startIndex = ocurrences[i];
                    int endIndex = 0;
                    string mySubstring = "";

                    // A record runs from its marker to the next offset in the list, or to the
                    // end of the string when it is the last one. For example, offsets [10, 80]
                    // give the records str[10..80) and str[80..).
                    if (i != ocurrences.Count - 1)
                    {
                        endIndex = ocurrences[i + 1];
                    }

                    if (endIndex > startIndex)
                    {
                        mySubstring = str.Substring(startIndex, endIndex - startIndex);
                    }
                    else
                    {
                        mySubstring = str.Substring(startIndex);
                    }

                    // Takes the first six characters, or fewer for a short record. A CALL:S record
                    // is written only when the packet holds at least 50 commas; other records,
                    // such as those starting with The phone, are written without that check.
                    string strCALLS = mySubstring.Substring(0, Math.Min(6, mySubstring.Length));
                    if (strCALLS == "CALL:S")
                    {
                        if (numberOfComma >= 50)
                        {
                            Console.WriteLine(mySubstring);
                            this.SetText(mySubstring);
                            lock (this.FileWriteLock)
                            {
                                using (StreamWriter sw = File.AppendText(this.EventFilePath))
                                {
                                    sw.WriteLine(mySubstring);
                                }
                            }
                        }
                        else
                        {
                            this.SetText("Event size less than 50 " + mySubstring);
                        }
                    }
                    else
                    {
                        Console.WriteLine(mySubstring);
                        this.SetText(mySubstring);
                        lock (this.FileWriteLock)
                        {
                            using (StreamWriter sw = File.AppendText(this.EventFilePath))
                            {
                                sw.WriteLine(mySubstring);
                            }
                        }
                    }
                }
            }
            else
            {
                this.SetText("Strange event received ");
                this.SetText(str);
            }
        }

        /// <summary>
        /// Each byte becomes two hex digits, so hex offset 6 with length 8 is bytes 3 to 6. Data is
        /// always the 1024-byte buffer, so the substring stays in range even for short packets.
        /// </summary>
        private string ParseHeader(byte[] Data)
        {
            return BitConverter.ToString(Data, 0).Replace("-", string.Empty).Substring(6, 8);
        }
        /// <summary>
        /// Hex offset 14 with length 8 is bytes 7 to 10.
        /// </summary>
        private string ParseRequestID(byte[] Data)
        {
            return BitConverter.ToString(Data, 0).Replace("-", string.Empty).Substring(14, 8);
        }
        /// <summary>
        /// Hex offset 22 with length 8 is bytes 11 to 14.
        /// </summary>
        private string ParseResponse(byte[] Data)
        {
            return BitConverter.ToString(Data, 0).Replace("-", string.Empty).Substring(22, 8);
        }
        
        /// <summary>
        /// Hex offset 30 with length 8 is bytes 15 to 18.
        /// </summary>
        private string ParseDelta2(byte[] Data)
        {
            return BitConverter.ToString(Data, 0).Replace("-", string.Empty).Substring(30, 8);
        }

        /// <summary>
        /// Byte 18 holds the challenge length and the challenge follows from byte 19; for example,
        /// a length of 16 copies bytes 19 to 34. The largest length, 255, ends at byte 273, inside
        /// the 1024-byte buffer.
        /// </summary>
        private byte[] GetChallenge(byte[] Data)
        {
            int size = Data[18];
            byte[] challenge = new byte[size];
            Buffer.BlockCopy(Data, 19, challenge, 0, size);
            return challenge;
        }

        /// <summary>
        /// Inside the character class, " -." is a range from space to period. Besides letters,
        /// digits, ":" and ";" it therefore also keeps ! " # $ % &amp; ' ( ) * + , - and the
        /// period. Everything else, including U+0000, is dropped.
        /// </summary>
        private string RemoveJunk(string result)
        {
            return Regex.Replace(result, "[^a-zA-Z0-9 -.,:;]", "");
        }

        /// <summary>
        /// Split yields one more piece than there are commas; for example, "a,b,,c" splits into 4
        /// pieces, giving 3.
        /// </summary>
        private int OccurrenceCommaInStr(string text)
        {
            int numberOfCommas = text.Split(',').Length - 1;
            return numberOfCommas;
        }
        /// <summary>
        /// Collects the offset of every CALL: and every The phone in the text; for example,
        /// "xCALL:S..The phone" gives [1, 9].
        /// </summary>
        private List<int> ReturnOcurrenceIndex(string result)
        {
            int index = 0;
            List<int> list = new List<int>();
            string[] filter = { "CALL:", "The phone" };
            for (int i = 0; i < filter.Length; i++)
            {
                index = 0;
                string find = filter[i];
                // Advancing by one after each hit also finds overlapping matches.
                while ((index = result.IndexOf(find, index)) != -1)
                {
                    list.Add(index);
                    index++;
                }

            }
            // Sorted by position, so each record ends where the next one starts.
            list.Sort();
            return list;
        }
    }
}
