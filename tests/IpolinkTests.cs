using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ipolink against the IP Office stand-in on 127.0.0.1.
    /// </summary>
    public class IpolinkTests
    {
        private const string LongRecord = "CALL:D 1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22";
        private static readonly string ShortCallS = "CALL:S " + string.Join(",", Enumerable.Range(0, 4));
        private static readonly string LongCallS = "CALL:S " + string.Join(",", Enumerable.Range(0, 51));
        private static readonly string[] Records =
        {
            LongRecord, "CALL:A 9", ShortCallS, LongCallS, "no marker here", "line 7: The phone 202 is busy"
        };

        private readonly string dir = Directory.CreateTempSubdirectory("ipolink").FullName;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private ChildProcess StartPbx()
        {
            File.WriteAllLines(Path.Combine(dir, "records.txt"), Records);
            ChildProcess pbx = new ChildProcess("stubs/IpOffice", "IpOffice", dir, new[] { "admin", "secret", "records.txt" });
            Assert.True(ChildProcess.WaitFor(() => pbx.Output.Contains("listening")), pbx.Output);
            return pbx;
        }

        private ChildProcess StartIpolink(string protocol, string password)
        {
            return new ChildProcess("001_IPOSysMonitorMimic/src", "ipolink", dir,
                new[] { "127.0.0.1:" + protocol, "admin:" + password, "events.txt:log.txt" });
        }

        private string[] EventRecords()
        {
            return File.ReadAllLines(Path.Combine(dir, "events.txt"))
                .Where(line => line.StartsWith("CALL:") || line.StartsWith("The phone")).ToArray();
        }

        private string Log => ChildProcess.ReadIfThere(Path.Combine(dir, "log.txt"));

        [Fact]
        public void Tcp_WritesEachRecordOnce_AndDropsCallSWithFewerThan50Commas()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("TCP", "secret");
            Assert.True(ChildProcess.WaitFor(() => Log.Contains("The phone 202 is busy")), ipolink.Output);

            Assert.Equal(new[] { LongRecord, "CALL:A 9", LongCallS, "The phone 202 is busy" }, EventRecords());
            Assert.Contains("Authenticate succeeded.", Log);
            Assert.Contains("Event register: success.", Log);
            Assert.Contains("Event size less than 50 " + ShortCallS, Log);
        }

        [Fact]
        public void Tcp_WrongPassword_GetsNoRecord()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("TCP", "guess");
            // The refusal of the challenge answer is the last frame the stand-in sends.
            Assert.True(ChildProcess.WaitFor(() => Regex.IsMatch(Log, "R: 49000F80300001[0-9A-F]{8}80000041")), Log);

            Assert.Empty(EventRecords());
            Assert.DoesNotContain("Authenticate succeeded.", Log);
        }

        [Fact]
        public void Udp_WritesMarkedRecordsFromTheirMarker_AndStopsOnCtrlC()
        {
            using ChildProcess pbx = StartPbx();
            using ChildProcess ipolink = StartIpolink("UDP", "secret");
            Assert.True(ChildProcess.WaitFor(() => Log.Contains("The phone 202 is busy")), ipolink.Output);

            string[] expected = { LongRecord, "CALL:A 9", ShortCallS, LongCallS, "The phone 202 is busy" };
            Assert.Equal(expected, EventRecords());
            string[] logLines = File.ReadAllLines(Path.Combine(dir, "log.txt")).Skip(1).ToArray();
            Assert.Equal(expected.Length, logLines.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Matches(@"^\d+/\d+/\d{4} \d+:\d\d:\d\d " + Regex.Escape(expected[i]) + "$", logLines[i]);
            }

            Assert.Equal(0, kill(ipolink.Process.Id, 2));
            Assert.True(ipolink.Process.WaitForExit(15000), "ipolink did not stop within the pulse period");
            Assert.Contains("CTLR_C_EVENT", ipolink.Output);
        }

        [Theory]
        [InlineData("Too few arguments entered", "127.0.0.1:TCP", "admin:secret")]
        [InlineData("Invalid IP Address entered: 10.0.0.300", "10.0.0.300:TCP", "admin:secret", "events.txt:log.txt")]
        [InlineData("Only Support Connection for UDP and TCP protocols", "127.0.0.1:SCTP", "admin:secret", "events.txt:log.txt")]
        public void BadArguments_PrintTheirMessage_AndExitWithoutConnecting(string message, params string[] args)
        {
            using ChildProcess ipolink = new ChildProcess("001_IPOSysMonitorMimic/src", "ipolink", dir, args);
            Assert.True(ipolink.Process.WaitForExit(20000));
            ipolink.Process.WaitForExit();

            Assert.Contains(message, ipolink.Output);
            Assert.False(File.Exists(Path.Combine(dir, "events.txt")) || File.Exists(Path.Combine(dir, "log.txt")));
        }
    }
}
