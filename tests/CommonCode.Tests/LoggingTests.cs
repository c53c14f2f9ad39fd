/*
 * Tests the logging library by capturing what it traces and by checking the files that the rolling
 * listener writes. Trace output is gathered by a listener added to Trace.Listeners only while an
 * action runs. The rolling listener reads its settings from the executable's config file, so each
 * test saves and refreshes those settings before constructing it. Share lookups read an smb.conf
 * that is written into a per-test temporary folder and named by SMB_CONF.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Trace.Listeners, the app settings and SMB_CONF are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.LoggingUtils.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _TempDirectory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_TempDirectory, true);
        }

        /// <summary>Runs the action with a listener on Trace and returns what was traced.</summary>
        private static string Capture(Action<StringWriter> action)
        {
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            // The listener is removed in the finally block so that a failing action does not leave
            // it attached to later tests.
            Trace.Listeners.Add(listener);
            try
            {
                // The writer is handed to the action so that it can poll the output collected so
                // far, as the thread-pool test does while it waits.
                action(output);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return output.ToString();
        }

        /// <summary>Saves the listener's app settings, as App.config would hold them, and constructs it.</summary>
        private static RollingFileTraceListener CreateListener(string maxFileSize, string maxFiles, string directory, string shareName = "")
        {
            // Clear drops keys from earlier tests. Save writes the file, and RefreshSection makes
            // ConfigurationManager re-read appSettings instead of returning values it cached
            // before.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;
            settings.Clear();
            settings.Add("RollingFileTraceListener.FileNamePrefix", "TestLog");
            settings.Add("RollingFileTraceListener.MaxFileSize", maxFileSize);
            settings.Add("RollingFileTraceListener.MaxFiles", maxFiles);
            settings.Add("RollingFileTraceListener.Directory", directory);
            settings.Add("RollingFileTraceListener.ShareName", shareName);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            return new RollingFileTraceListener();
        }

        /// <summary>Points SMB_CONF at an smb.conf with the shares "temp" (the test's folder) and "media".</summary>
        private void UseSmbConf()
        {
            string smbConf = Path.Combine(_TempDirectory, "smb.conf");
            // The [global] section has no path line, so the stub does not list it as a share; temp
            // maps to the test folder and media to /srv/media.
            File.WriteAllText(smbConf, "[global]\n   workgroup = WORKGROUP\n[temp]\n   path = " + _TempDirectory + "\n[media]\n   comment = Media\n   path = /srv/media\n");
            Environment.SetEnvironmentVariable("SMB_CONF", smbConf);
        }

        private static void ThrowInvalidOperation()
        {
            throw new InvalidOperationException("Broken");
        }

        #region Filters
        [Fact]
        public void TraceFilterWritesFormattedLinesAtOrAboveItsLevel()
        {
            TraceFilter filter = new TraceFilter("TraceTest", "test");
            filter.TraceSwitch.Level = TraceLevel.Info;

            string output = Capture(_ =>
            {
                filter.WriteLine(TraceLevel.Info, "hello\r\n");
                filter.WriteLine(TraceLevel.Verbose, "too detailed");
                filter.WriteLineIf(false, TraceLevel.Error, "not this");
            });

            // Only the Info line is expected: a row of 72 '=' signs, then the name, 8 spaces, a
            // time stamp with milliseconds and the message. Verbose is below the switch's level,
            // and WriteLineIf(false) writes nothing.
            Assert.Matches(@"^={72}\r\nTraceTest {8}\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3}\r\nhello\r\n\r?\n$", output);
        }

        [Fact]
        public void DebugFilterWritesFormattedLinesAtOrAboveItsLevel()
        {
            DebugFilter filter = new DebugFilter("DebugTest", "test");
            filter.TraceSwitch.Level = TraceLevel.Warning;

            string output = Capture(_ =>
            {
                filter.WriteLineIf(true, TraceLevel.Warning, "hello");
                filter.WriteLine(TraceLevel.Info, "too detailed");
                filter.WriteLineIf(false, TraceLevel.Error, "not this");
            });

            // Same layout without milliseconds; Info is below the Warning level set here.
            Assert.Matches(@"^={72}\r\nDebugTest {8}\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\r\nhello\r\n\r?\n$", output);
        }
        #endregion

        [Fact]
        public void HexDumperAlignsTheAsciiColumn()
        {
            byte[] bytes = Encoding.ASCII.GetBytes("0123456789abcdef\u0001ghijklmno");

            // The test expects 16 bytes per row with a dash after the eighth, the hex part padded
            // to 54 characters so the text column lines up on the short second row, and a '.' for
            // byte 01.
            Assert.Equal("  30 31 32 33 34 35 36 37 - 38 39 61 62 63 64 65 66".PadRight(54) + "0123456789abcdef\r\n" +
                "  01 67 68 69 6a 6b 6c 6d - 6e 6f".PadRight(54) + ".ghijklmno\r\n", HexDumper.GetHex(bytes));
            // Arguments 16 and 3 select the three bytes starting at offset 16, which are 01 67 68,
            // shown as ".gh".
            Assert.Equal("  01 67 68".PadRight(54) + ".gh\r\n", HexDumper.GetHex(bytes, 16, 3));
        }

        #region RollingFileTraceListener
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RollingFileTraceListenerWritesIntoItsDirectory(bool relative)
        {
            string libraryDirectory = Path.GetDirectoryName(typeof(RollingFileTraceListener).Assembly.Location);
            // The relative path is computed from the library assembly's folder, so this case
            // passes only if the listener resolves a relative Directory against that folder.
            string directory = relative ? Path.GetRelativePath(libraryDirectory, _TempDirectory) : _TempDirectory;

            DateTime before = DateTime.Now;
            using (RollingFileTraceListener listener = CreateListener("1000", "5", directory))
            {
                listener.WriteLine("logged");
                listener.Flush();
            }

            // The time stamp sorts by date: months as numbers and a 24-hour clock.
            string file = Assert.Single(Directory.GetFiles(_TempDirectory));
            // The name is TestLog_ followed by the stamp; ParseExact fails unless the stamp has
            // exactly this format.
            string stamp = Path.GetFileNameWithoutExtension(file).Substring("TestLog_".Length);
            Assert.InRange(DateTime.ParseExact(stamp, "yyyy-MM-dd_HHmmss_fffffff", CultureInfo.InvariantCulture), before, DateTime.Now);
            Assert.Equal("logged" + Environment.NewLine, File.ReadAllText(file));
        }

        [Fact]
        public void RollingFileTraceListenerRollsOverAndDeletesTheOldestFiles()
        {
            // This file's stamp is older than any new one, so once the listener rolls over it is
            // the oldest of three files.
            File.WriteAllText(Path.Combine(_TempDirectory, "TestLog_2000-12-01_130000_0000000.txt"), "oldest");

            // The first line is longer than the 10-byte maximum, so the second write is expected
            // in a new file, and MaxFiles 2 is expected to delete the pre-existing file.
            using (RollingFileTraceListener listener = CreateListener("10", "2", _TempDirectory))
            {
                listener.WriteLine("past the maximum size");
                listener.Flush();
                listener.WriteLine("rolled over");
                listener.Flush();
            }

            // An ordinal sort of these names is a sort by time, so files[0] is the earlier log.
            string[] files = Directory.GetFiles(_TempDirectory).Order().ToArray();
            Assert.Equal(2, files.Length);
            Assert.Equal("past the maximum size" + Environment.NewLine, File.ReadAllText(files[0]));
            Assert.Equal("rolled over" + Environment.NewLine, File.ReadAllText(files[1]));
        }

        [Fact]
        public void RollingFileTraceListenerWritesUnderTheSharesPath()
        {
            UseSmbConf();

            // Constructing the listener is enough to create its file, which is expected in "logs"
            // under the temp share's path.
            using (CreateListener("1000", "5", "logs", "temp")) { }

            Assert.Single(Directory.GetFiles(Path.Combine(_TempDirectory, "logs"), "TestLog_*.txt"));
            // With a share name set, an absolute directory is expected to be rejected.
            Assert.Throws<ApplicationException>(() => CreateListener("1000", "5", _TempDirectory, "temp"));
        }
        #endregion

        [Fact]
        public void NetworkShareMapperMapsSambaShares()
        {
            UseSmbConf();

            Assert.Equal("/srv/media", NetworkShareMapper.GetLocalDirectory("media"));
            Assert.Equal("media", NetworkShareMapper.GetShareName("/srv/media"));
            // global has no path line, so it is not a share.
            Assert.Null(NetworkShareMapper.GetLocalDirectory("global"));
            Assert.Null(NetworkShareMapper.GetShareName("/srv/other"));
            // For the local host name the share maps to its local path; for any other host a UNC
            // path is built.
            Assert.Equal(Path.Combine("/srv/media", "a.txt"), NetworkShareMapper.GetDirectory(Dns.GetHostName(), "media", "a.txt"));
            Assert.Equal(@"\\server\media\a.txt", NetworkShareMapper.GetDirectory("server", "media", "a.txt"));
        }

        [Fact]
        public void ThreadPoolDumperTracesThePoolAtVerbose()
        {
            TraceFilter filter = new TraceFilter("PoolTest", "test");
            filter.TraceSwitch.Level = TraceLevel.Info;
            // Below Verbose the dump writes nothing at all.
            Assert.Equal("", Capture(_ => ThreadPoolDumper.DumpThreadPoolStatus(filter)));

            filter.TraceSwitch.Level = TraceLevel.Verbose;
            string output = Capture(writer =>
            {
                ThreadPoolDumper.DumpThreadPoolStatus(filter);
                ThreadPoolDumper.TestThreadPool(filter);
                // TestThreadPool's line is written later from a pool thread, so the test waits up
                // to 5 seconds for it before Capture removes the listener.
                SpinWait.SpinUntil(() => writer.ToString().Contains("Difference"), 5000);
            });

            Assert.Matches(@"ThreadPool I/O Threads, Min:\d+ Max:\d+ Available:\d+\r\nThreadPool worker Threads, Min:\d+ Max:\d+ Available:\d+\r\n", output);
            Assert.Matches(@"Submit Time: .+, Current Time: .+, Difference: [\d:.]+\r\n", output);
        }

        [Fact]
        public void ExceptionLoggerLogsAtErrorAndNeverThrows()
        {
            TraceFilter filter = new TraceFilter("ExceptionTest", "test");
            filter.TraceSwitch.Level = TraceLevel.Error;
            // Taken here so that the catching method is this test and not the method the lambda
            // compiles to.
            MethodBase catchingMethod = MethodBase.GetCurrentMethod();
            string output = null;

            try
            {
                ThrowInvalidOperation();
            }
            catch (Exception e)
            {
                output = Capture(_ => ExceptionLogger.HandleException(filter, "TestModule", catchingMethod, e));
                // A null filter must not throw.
                ExceptionLogger.HandleException(null, "TestModule", catchingMethod, e);
            }

            // The throwing method is expected to come from the exception's stack, which starts in
            // ThrowInvalidOperation.
            Assert.Contains("\r\nException: Broken\r\nModule: TestModule\r\nCatching Method: ExceptionLoggerLogsAtErrorAndNeverThrows\r\n" +
                "Throwing Method: ThrowInvalidOperation\r\n", output);
        }
    }
}
