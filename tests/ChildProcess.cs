/*
 * Starts a built program of this repository under dotnet, captures its standard output, and stops
 * it when disposed. Each program's build folder is found from the tests' own output folder. Both
 * therefore have to be built in the same configuration and framework. WaitFor and ReadIfThere are
 * polling and file helpers that the test classes use alongside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A built program of this repository, run with dotnet in a working folder as a user would.
    /// </summary>
    sealed class ChildProcess : IDisposable
    {
        /// <summary>
        /// Trimming the trailing slash makes Name and Parent start from the output folder itself,
        /// such as tests/bin/Debug/&lt;framework&gt;.
        /// </summary>
        private static readonly DirectoryInfo TestOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        /// <summary>
        /// Going up from tests/bin/Debug/&lt;framework&gt;, the parents are Debug, bin, tests and
        /// then the repository root.
        /// </summary>
        private static readonly string RepoRoot = TestOutput.Parent.Parent.Parent.Parent.FullName;

        private readonly StringBuilder output = new StringBuilder();
        public readonly Process Process;

        public ChildProcess(string projectDir, string assembly, string workDir, string[] args, IDictionary<string, string> environment = null)
        {
            string dll = Path.Combine(OutputDir(projectDir), assembly + ".dll");
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
            info.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
            {
                info.Environment[pair.Key] = pair.Value;
            }
            Process = new Process { StartInfo = info };
            // The handler runs on a pool thread, so it shares the lock with Output. The null Data
            // that ends the stream appends an empty line.
            Process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            Process.Start();
            Process.BeginOutputReadLine();
        }

        /// <summary>
        /// Where the project's build puts the program, beside the tests' own configuration.
        /// </summary>
        public static string OutputDir(string projectDir)
        {
            return Path.Combine(RepoRoot, projectDir, "bin", TestOutput.Parent.Name, TestOutput.Name);
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <summary>
        /// Polls until the condition holds or the seconds are over; tells which.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public static string ReadIfThere(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                // Kill(true) ends the whole process tree. A second Dispose finds that the process
                // has already exited and only waits.
                Process.Kill(true);
            }
            // Waiting without a timeout also lets the asynchronous output handler finish, so
            // Output is complete after Dispose.
            Process.WaitForExit();
        }
    }
}
