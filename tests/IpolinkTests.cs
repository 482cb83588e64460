/*
 * Runs ipolink over TCP and UDP against a local IpOffice test server that replays a fixed list of
 * records. It then checks which records reach the event file and the log. Each test starts the
 * server, waits for it to listen, and then starts ipolink with host:protocol, user:password and
 * eventfile:logfile arguments. The log goes to the temporary working folder, while the event file
 * lands in ipolink's build folder and is deleted in Dispose. Stopping is tested either by closing
 * the server or by sending a signal through libc.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ipolink against the IP Office stand-in on 127.0.0.1. The event file, named as a relative
    /// path, goes beside ipolink; each test names its own and removes it.
    /// </summary>
    public class IpolinkTests : IDisposable
    {
        private const string Ipolink = "IPOSysMonitorMimic";
        /// <summary>
        /// This record has 21 commas and is still kept over TCP, so the fewer-than-50 rule applies
        /// only to CALL:S.
        /// </summary>
        private const string LongRecord = "CALL:D 1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22";
        /// <summary>
        /// CALL:S 0,1,2,3 has 3 commas, below the 50 that TCP requires.
        /// </summary>
        private static readonly string ShortCallS = "CALL:S " + string.Join(",", Enumerable.Range(0, 4));
        /// <summary>
        /// Numbers 0 through 50 give exactly 50 commas, the smallest count that TCP keeps.
        /// </summary>
        private static readonly string LongCallS = "CALL:S " + string.Join(",", Enumerable.Range(0, 51));
        /// <summary>
        /// Two records share one line, one has no CALL: marker, and one has text before its marker.
        /// The tests show how each protocol splits, drops or trims them.
        /// </summary>
        private static readonly string[] Records =
        {
            LongRecord, "CALL:A 9 CALL:A 10", ShortCallS, LongCallS, "no marker here", "line 7: The phone 202 is busy"
        };

        private readonly string dir;
        private readonly string eventFile;

        public IpolinkTests()
        {
            dir = Directory.CreateTempSubdirectory("ipolink").FullName;
            // The temp folder's unique name keeps this event file from clashing with one left in
            // the shared build folder by an earlier run.
            eventFile = "events-" + Path.GetFileName(dir) + ".txt";
        }

        private string EventFilePath => Path.Combine(ChildProcess.OutputDir(Ipolink), eventFile);

        public void Dispose()
        {
            // File.Delete does nothing for a missing file, so tests that never create the file
            // still pass here.
            File.Delete(EventFilePath);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private ChildProcess StartPbx()
        {
            File.WriteAllLines(Path.Combine(dir, "records.txt"), Records);
            ChildProcess pbx = new ChildProcess("stubs/IpOffice", "IpOffice", dir, new[] { "admin", "secret", "records.txt" });
            // Waits up to 20 seconds and uses the server's output as the failure message.
            Assert.True(ChildProcess.WaitFor(() => pbx.Output.Contains("listening")), pbx.Output);
            return pbx;
        }

        private ChildProcess StartIpolink(string protocol, string password)
        {
            return new ChildProcess(Ipolink, "ipolink", dir,
                new[] { "127.0.0.1:" + protocol, "admin:" + password, eventFile + ":log.txt" });
        }

        private string[] EventRecords()
        {
            return File.ReadAllLines(EventFilePath)
                .Where(line => line.StartsWith("CALL:") || line.StartsWith("The phone")).ToArray();
        }

        private string Log => ChildProcess.ReadIfThere(Path.Combine(dir, "log.txt"));

        [Fact]
        public void Tcp_WritesEachRecordOnce_DropsCallSWithFewerThan50Commas_AndEndsWhenThePbxCloses()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("TCP", "secret");
            // The busy line is the last record, so seeing it in the log means every record has
            // been handled.
            Assert.True(ChildProcess.WaitFor(() => Log.Contains("The phone 202 is busy")), ipolink.Output);

            // Over TCP, the shared line is split at its second marker, and the first part keeps
            // its trailing space. The 3-comma CALL:S and the unmarked line are dropped, and the
            // busy record is cut so that it starts at The phone.
            Assert.Equal(new[] { LongRecord, "CALL:A 9 ", "CALL:A 10", LongCallS, "The phone 202 is busy" }, EventRecords());
            Assert.Contains("Authenticate succeeded.", Log);
            Assert.Contains("Event register: success.", Log);
            Assert.Contains("Event size less than 50 " + ShortCallS, Log);

            pbx.Dispose();
            // Disposing the server closes the connection, and ipolink must notice and exit within
            // 10 seconds.
            Assert.True(ipolink.Process.WaitForExit(10000), "ipolink kept reading a closed connection");
        }

        [Fact]
        public void Tcp_WrongPassword_GetsNoRecord_AndStopsOnCtrlC()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("TCP", "guess");
            // The refusal of the challenge answer is the last frame the stand-in sends.
            Assert.True(ChildProcess.WaitFor(() => Regex.IsMatch(Log, "R: 49000F80300001[0-9A-F]{8}80000041")), Log);

            // Because the login was refused, no record may reach the event file.
            Assert.Empty(EventRecords());
            Assert.DoesNotContain("Authenticate succeeded.", Log);

            // Signal 2 is SIGINT, the same signal as Ctrl+C, and kill returns 0 once it is
            // delivered.
            Assert.Equal(0, kill(ipolink.Process.Id, 2));
            Assert.True(ipolink.Process.WaitForExit(10000), "ipolink did not stop on Ctrl+C");
        }

        [Fact]
        public void Udp_WritesMarkedRecordsFromTheirMarker_AndStopsOnCtrlC()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("UDP", "secret");
            Assert.True(ChildProcess.WaitFor(() => Log.Contains("The phone 202 is busy")), ipolink.Output);

            string[] expected = { LongRecord, "CALL:A 9 CALL:A 10", ShortCallS, LongCallS, "The phone 202 is busy" };
            // Over UDP, both records on one line stay together and the short CALL:S is kept. Only
            // the unmarked line is dropped.
            Assert.Equal(expected, EventRecords());
            // After the first log line, each line must be exactly a date, a time and one expected
            // record, so the counts must match as well.
            string[] logLines = File.ReadAllLines(Path.Combine(dir, "log.txt")).Skip(1).ToArray();
            Assert.Equal(expected.Length, logLines.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Matches(@"^\d+/\d+/\d{4} \d+:\d\d:\d\d " + Regex.Escape(expected[i]) + "$", logLines[i]);
            }

            Assert.Equal(0, kill(ipolink.Process.Id, 2));
            // Allows 15 seconds here rather than 10, per the assertion's message about the pulse
            // period.
            Assert.True(ipolink.Process.WaitForExit(15000), "ipolink did not stop within the pulse period");
            Assert.Contains("CTLR_C_EVENT", ipolink.Output);
        }

        [Theory]
        [InlineData("Too few arguments entered", "127.0.0.1:TCP", "admin:secret")]
        [InlineData("Invalid IP Address entered: 10.0.0.300", "10.0.0.300:TCP", "admin:secret", "events.txt:log.txt")]
        [InlineData("Only Support Connection for UDP and TCP protocols", "127.0.0.1:SCTP", "admin:secret", "events.txt:log.txt")]
        [InlineData("Please enter Argument correct: events.txt", "127.0.0.1:TCP", "admin:secret", "events.txt")]
        public void BadArguments_PrintTheirMessage_AndExitWithoutConnecting(string message, params string[] args)
        {
            using ChildProcess ipolink = new ChildProcess(Ipolink, "ipolink", dir, args);
            // In every case ipolink must exit by itself. The second, untimed WaitForExit lets the
            // output handler finish before Output is read.
            Assert.True(ipolink.Process.WaitForExit(20000));
            ipolink.Process.WaitForExit();

            Assert.Contains(message, ipolink.Output);
            Assert.DoesNotContain("Attempting establish connection.", ipolink.Output);
            // The log file named in the arguments must never be created.
            Assert.False(File.Exists(Path.Combine(dir, "log.txt")));
        }
    }
}
