/*
 * Runs CiscoTapi against a script of pipe-separated events, named by the TAPI_SCRIPT variable. It
 * then checks what the program printed and the CSV and log files it wrote in a fresh temporary
 * working folder. Each test builds its script from the shared line definitions, calls Run, and
 * reads the files only after Run has stopped the process. In the files, a call ID is the script's
 * ID preceded by today's date as yyyyMMdd, so expected rows are built from Today.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CiscoTapi against the TAPI stand-in, playing a script that each test writes.
    /// </summary>
    public class CiscoTapiTests
    {
        private const string TwoLines = "line|1|Line 1001|2|0\nline|2|Line 1002|1|1\n";
        private const string PlayedOut = "TAPI script played out.";
        private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty folder.
        /// That folder is also the program's working folder for its relative output files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("ciscotapi").FullName;

        /// <summary>
        /// Runs CiscoTapi until its script is played out, when it must still be watching, or until
        /// it ends without one; gives back what it printed.
        /// </summary>
        private string Run(string script, params string[] args)
        {
            Dictionary<string, string> environment = new Dictionary<string, string>();
            // A null script sets no variable; the test for that case expects the program to end by
            // itself.
            if (script != null)
            {
                File.WriteAllText(Path.Combine(dir, "script.txt"), script);
                environment["TAPI_SCRIPT"] = Path.Combine(dir, "script.txt");
            }
            using ChildProcess tapi = new ChildProcess("CiscoTapi", "CiscoTapi", dir, args, environment);
            // Waits up to 60 seconds, and whichever happens first ends the wait.
            Assert.True(ChildProcess.WaitFor(() => tapi.Process.HasExited || tapi.Output.Contains(PlayedOut), 60));
            // With a script, the program must outlive it, which shows it keeps watching. With no
            // script, exiting is the expected outcome.
            Assert.True(script == null || !tapi.Process.HasExited, "CiscoTapi ended before its script was played out");
            // Disposing here stops the process and drains its output before Output is read. The
            // later Dispose at the end of the using scope then only waits.
            tapi.Dispose();
            return tapi.Output;
        }

        private string[] Rows(string file) => File.ReadAllLines(Path.Combine(dir, file));

        [Fact]
        public void LinesAtStartAndAddedLater_AreMonitored()
        {
            Run(TwoLines + "addline|3|Line 1003|2|0\n", "events.csv");

            string[] rows = Rows("events.csv");
            foreach (string line in new[] { "Line 1001, 1", "Line 1002, 2", "Line 1003, 3" })
            {
                Assert.Single(rows, row => row.StartsWith("MonitorLine,") && row.EndsWith("," + line));
            }
            Assert.Single(rows, row => row.StartsWith("NewLine,") && row.EndsWith(",Line 1003, 3"));
        }

        [Fact]
        public void Calls_AreWrittenWithTheirStates_AndRingbackOnlyToTheLog()
        {
            Run(TwoLines
                + "call|1|101|Inbound|5551234|1001\nstate|101|Offering\nstate|101|Connected|Active\n"
                + "info|101|CallerId\nstate|101|Disconnected|Normal\n"
                + "call|2|102|Outbound|1002|5550000\nstate|102|Ringback\n"
                + "call|1|103|Inbound|5559999|1001|1999\n", "events.csv");

            string[] events = Rows("events.csv");
            string[] log = Rows("tapi_events_log.txt");
            // Script call 101 appears in rows as Today followed by 101 and a comma.
            string call = Today + "101,";
            Assert.Single(events, row => row.StartsWith("NewCall,") && row.Contains("," + call + "Unknown,Inbound,,5551234,1001,,Line 1001,Monitor"));
            Assert.Single(events, row => row.StartsWith("CallStateChanged,") && row.Contains("," + call + "Connected,") && row.EndsWith(",Offering,Connected,,Active"));
            Assert.Single(events, row => row.StartsWith("CallStateChanged,") && row.EndsWith(",Connected,Disconnected,,Normal"));
            Assert.Single(events, row => row.StartsWith("CallInfoChanged,") && row.Contains("," + call) && row.EndsWith(",CallerId"));
            // The log carries the same events, but with the call ID after a space instead of a
            // comma.
            Assert.Single(log, row => row.StartsWith("CallInfoChanged,") && row.Contains(" " + call) && row.EndsWith(",CallerId"));
            Assert.Single(log, row => row.StartsWith("CallStateChanged,") && row.EndsWith(",Connected,Disconnected,,Normal"));

            // Ringback is kept out of the CSV, yet its state change for call 102 is still logged.
            Assert.DoesNotContain(events, row => row.Contains("Ringback"));
            Assert.Single(log, row => row.StartsWith("CallStateChanged," + Today + "102,Ringback,"));

            string redirected = events.Single(row => row.StartsWith("NewCall,") && row.Contains("," + Today + "103,"));
            // 2 + 5 reads as five fields past field 2. Counting five fields past the ID in call
            // 101's expected row lands on 1001. For call 103, the 1999 from the extra field of its
            // script line must be in that place instead.
            Assert.Equal("1999", redirected.Split(',')[2 + 5]);
        }

        private const string DndChange = "dnd|1|status|1\n";

        [Fact]
        public void DndOn_ReadsTheStatus_Subscribes_AndWritesStatusChanges()
        {
            // The extra argument dnd_on turns on DND handling, which the next test shows is off
            // otherwise.
            string output = Run(TwoLines + "line|3|Line 1003|2|0|0\n" + DndChange, "events.csv", "dnd_on");

            Assert.Contains("Version = 589824, DND Option = 0, Status = 2", output);
            Assert.Contains("DND Event Subscription Succesful for line Line 1001.", output);
            Assert.Single(Rows("events.csv"), row => row.StartsWith("DNDStateChanged,") && row.EndsWith(",Line 1001, 1, DoNotDisturbStatus_ENABLED"));

            // A line without the extension has no device-specific status; it reads as zeros.
            Assert.Contains("Could not monitor Device specific events for line Line 1003.", output);
            // Expects fifty-six zero bytes, each printed as two hex digits and a space, followed
            // by the line end.
            Assert.Contains("Conversion bytes: " + string.Concat(Enumerable.Repeat("00 ", 56)) + "\n", output);
            Assert.Single(Rows("events.csv"), row => row.StartsWith("MonitorLine,") && row.EndsWith(",Line 1003, 3"));
        }

        [Fact]
        public void WithoutDndOn_DndChangesAreNotWritten()
        {
            string output = Run(TwoLines + DndChange, "events.csv");

            // Neither subscription messages nor DNDStateChanged rows appear, even though the
            // script sends the same DND change.
            Assert.DoesNotContain("DND Event Subscription", output);
            Assert.DoesNotContain(Rows("events.csv"), row => row.StartsWith("DNDStateChanged,"));
        }

        [Fact]
        public void PhoneEvents_ArePrinted()
        {
            // No event file argument is given, so phone events are checked only on standard
            // output.
            string output = Run(TwoLines + "button|2|3|Down\nphonestate|2|Display\n");

            Assert.Contains("Phone: Line 1002, Button: 3, ButtonState: Down", output);
            Assert.Contains("Phone: Line 1002, StateChange: Display", output);
        }

        [Fact]
        public void WithoutScript_ThereAreNoLines_AndItEnds()
        {
            string output = Run(null);

            Assert.Contains("Tapi Manager could not be initialized.", output);
            // Without lines, the program never creates tapi_events.txt in its working folder.
            Assert.False(File.Exists(Path.Combine(dir, "tapi_events.txt")));
        }
    }
}
