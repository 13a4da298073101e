/*
 * Runs the built downloader executable from the test output folder as a child process and checks
 * its exit code, the files it writes and the event log entries it leaves. Each test has its own
 * temporary folder. The child, through its environment, and the test process, through
 * ReadEventLog, both point MONO_EVENTLOG_TYPE at the same eventlog subfolder, so the log holds
 * only this test's entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VALTELIN.Tests
{
    /// <summary>Runs the built cisco_openh264_download.exe as the app does, with Mono's event log kept in files.</summary>
    public class DownloaderTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(m_Folder, true);

        private string EventLogFolder => Path.Combine(m_Folder, "eventlog");

        private int Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces arrives as one
            // argument; an empty array gives an empty command line.
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cisco_openh264_download.exe"),
                string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false,
            };
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private EventLogEntry[] ReadEventLog()
        {
            // Set in this process before the EventLog is opened, so it reads the folder the child
            // wrote to. The variable stays set for the rest of the process.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            using (var log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().ToArray();
            }
        }

        [Fact]
        public void Copy_InstallsSourceAndKeepsFirstBackup()
        {
            var destination = Path.Combine(m_Folder, "libopenh264.dll");
            File.WriteAllText(destination, "original");
            // Two copies in a row. After each one the destination holds the new source, while the
            // .bak still holds "original", so the second copy does not replace the first backup.
            foreach (var content in new[] { "first", "second" })
            {
                var source = Path.Combine(m_Folder, content + ".dll");
                File.WriteAllText(source, content);

                Assert.Equal(0, Run("-c", source, destination));
                Assert.Equal(content, File.ReadAllText(destination));
                Assert.Equal("original", File.ReadAllText(destination + ".bak"));
            }
            // A missing source ends with exit code 1 and leaves an Error entry that names the
            // file.
            Assert.Equal(1, Run("-c", Path.Combine(m_Folder, "missing.dll"), destination));
            Assert.Contains(ReadEventLog(), entry => entry.EntryType == EventLogEntryType.Error && entry.Message.Contains("missing.dll"));
        }

        [Theory]
        [InlineData(new object[] { new string[0] })]
        [InlineData(new object[] { new[] { "-c", "only-source" } })]
        public void BadArguments_ExitWithOneAndLogError(string[] args)
        {
            Assert.Equal(1, Run(args));

            // Exactly one Error entry is expected in each case: with no arguments, and with -c but
            // no destination.
            var error = Assert.Single(ReadEventLog(), entry => entry.EntryType == EventLogEntryType.Error);
            Assert.Equal("VALTELIN.CiscoOpenH264Download", error.Source);
        }
    }
}
