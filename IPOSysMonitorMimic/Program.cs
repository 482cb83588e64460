/*
 * Parses three colon-separated command-line pairs (address and protocol, user and password, event
 * file and log file), checks them, then runs one of two connection paths. For UDP it starts a
 * Communicator on its own thread and polls the static interrupt flag once a second, stopping the
 * communicator once the console control handler has set it. For TCP it builds a DevLink3TCP and
 * calls TestPkt, then Connect, on the main thread, and nothing polls the flag.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace IPOSysMonitorMimic
{
    internal class Program
    {
        /// <summary>
        /// Inside Program this nested enum hides System.Net.Sockets.ProtocolType, so the
        /// unqualified name refers to it; NONE remains only when the protocol text is rejected.
        /// </summary>
        private enum ProtocolType
        {
            NONE,
            UDP,
            TCP
        }
        private delegate bool EventHandler(CtrlType sig);
        /// <summary>
        /// Kept in a static field so the delegate stays reachable while Windows holds it as a
        /// callback; a delegate passed only as a temporary argument could be collected.
        /// </summary>
        private static EventHandler _handler;
        /// <summary>
        /// These are the Windows console control codes; codes missing from the switch, such as
        /// CTRL_BREAK_EVENT, reach the default case.
        /// </summary>
        enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        /// <summary>
        /// Windows calls this on a separate thread for each control signal, and every signal,
        /// whatever its kind, sets interrupt.
        /// </summary>
        static bool Handler(CtrlType sig)
        {
            switch (sig)
            {
                case CtrlType.CTRL_C_EVENT:
                    Console.WriteLine("CTLR_C_EVENT");
                    break;

                case CtrlType.CTRL_LOGOFF_EVENT:
                    Console.WriteLine("LOGOFF_EVENT");
                    break;

                case CtrlType.CTRL_SHUTDOWN_EVENT:
                    Console.WriteLine("SHUTDOWN_EVENT");
                    break;
                	
				case CtrlType.CTRL_CLOSE_EVENT:
					Console.WriteLine("CTRL_CLOSE_EVENT");
					break;

                // Prints the name for defined but unlisted codes, such as CTRL_BREAK_EVENT, and
                // the bare number for codes outside the enum.
                default:
                    Console.WriteLine(sig);
                    break;
            }
            // In UDP mode, returning true marks the signal as handled; the main loop polls this
            // flag once a second and then stops the communicator. In TCP mode nothing polls it,
            // so false hands the signal on to the default handling, which ends the process.
            interrupt = true;
            Console.WriteLine(interrupt);
            return comm != null;
        }

        // var for send a cancel to thread
        static bool interrupt = false;
        private static Communicator comm;
        private static DevLink3TCP devLink3;

        static void Main(string[] args)
        {
            _handler += new EventHandler(Handler);
            SetConsoleCtrlHandler(_handler, true);
            string IPAddress, Protocol;
            string UserName, Password;
            string EVENT_FILE, LOG_FILE;
            ProtocolType protocol = ProtocolType.NONE;

            // Arguments after the third are ignored.
            if (args.Length < 3)
            {
                Console.WriteLine("Too few arguments entered");
                Console.WriteLine("Expecting: ipolink.exe <IPaddress:Protocol> <User:Password> <event_file:event_log_file>");
                Console.WriteLine("Example: ipolink.exe 10.0.0.10:TCP UserName:Password CallEvent.txt:calleventslog.txt");
                return;
            }

            // A malformed pair is reported by SplitCommand and stops the program.
            if (SplitCommand(args[0], out IPAddress, out Protocol) == false
                || SplitCommand(args[1], out UserName, out Password) == false
                || SplitCommand(args[2], out EVENT_FILE, out LOG_FILE) == false)
            {
                return;
            }

            IPAddress ip;

            if (isValidIpAddress(IPAddress, out ip) == false)
            {
                return;
            }
            if (isValidFile(EVENT_FILE) == false || isValidFile(LOG_FILE) == false)
            {
                return;
            }
            if (isValidProtocol(Protocol, out protocol) == false)
            {
                return;
            }

            // In UDP mode the user name is parsed but only the password is passed on.
            if (protocol.Equals(ProtocolType.UDP))
            {
                comm = new Communicator(ip, Password, EVENT_FILE, LOG_FILE);

                // A thread created this way is a foreground thread, so the process keeps running
                // until comm.Start returns.
                Thread thr = new Thread(comm.Start);
                thr.Start();

                // A signal is noticed up to one second late, because the flag is read only between
                // sleeps.
                while (!ShouldShutdown())
                {
                    Thread.Sleep(1000);
                }

                Shutdown();
            }
            else if (protocol.Equals(ProtocolType.TCP))
            {
                devLink3 = new DevLink3TCP(ip, IPAddress, UserName, Password, EVENT_FILE, LOG_FILE);
                // Main ends once Connect returns, since no loop watches interrupt on this path.
                devLink3.TestPkt();
                devLink3.Connect();
            }
            else
            {
                Console.WriteLine("Unssuport Protocol.");
            }
        }

        private static bool isValidIpAddress(string _ipString, out IPAddress _ip)
        {
            try
            {
                // Parse throws on text it can't read, such as "10.0.0.x"; the catch turns that
                // into a message and false, leaving None as a placeholder.
                _ip = IPAddress.Parse(_ipString);
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid IP Address entered: " + _ipString);
                _ip = IPAddress.None;
                return false;
            }
        }

        private static bool isValidFile(string _fileName)
        {
            return true;
        }

        private static bool isValidProtocol(string _protocol, out ProtocolType Protocol)
        {
            // Only all-upper or all-lower spellings match, so "Tcp" is rejected.
            if (_protocol == "TCP" || _protocol == "tcp")
            {
                Protocol = ProtocolType.TCP;
                return true;
            }
            else if (_protocol == "UDP" || _protocol == "udp")
            {
                Protocol = ProtocolType.UDP;
                return true;
            }
            Console.WriteLine("Only Support Connection for UDP and TCP protocols");
            Console.WriteLine("Versions of AVAYA IPO Office Release 10.0 and above use  only TCP Connections");
            Protocol = ProtocolType.NONE;
            return false;
        }
        private static bool SplitCommand(string argCommand, out string argFirst, out string argSecond)
        {
            string[] SplitCmd = argCommand.Split(':');
            if (SplitCmd.Length == 2)
            {
                argFirst = SplitCmd[0];
                argSecond = SplitCmd[1];
                return true;
            }
            else
            {
                argFirst = String.Empty;
                argSecond = String.Empty;
                Console.WriteLine("Please enter Argument correct: " + argCommand);
                return false;
            }
        }

        // task shutdown
        static void Shutdown()
        {
            // signal shutdown
            comm.Stop();
        }

        static bool ShouldShutdown()
        {
            return interrupt;
        }
    }
}
