/*
 * Exercises the static ErrorLog and checks the text it writes by reading the file back through
 * TestLog. Each test first calls TestLog.UseNewFolder with the filter it needs, because the
 * folder, the filter and the other settings are static and outlive a test. Settings changed beyond
 * that, such as LogFileUsePID and the email options, are put back in finally blocks. Two tests
 * rely on outside processes: a notepad launch traced through NOTEPAD_TRACE, and a local SMTP
 * server run with python3 -m aiosmtpd.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MineRia;
using Xunit;

namespace Tests
{
    public class ErrorLogTests
    {
        [Fact]
        public void WritesTypedMessagesThatPassTheFilter()
        {
            // eError and Info mix the two spellings of the flags; the asserts at the end only hold
            // if both spellings select the same types.
            TestLog.UseNewFolder(ErrorLogType.eError | ErrorLogType.Info);
            ErrorLog.LogFileUsePID = true;
            Assert.EndsWith("_" + Process.GetCurrentProcess().Id + ".log", ErrorLog.CurrentLogFileName);

            ErrorLog.Log("plain info");
            ErrorLog.LogError("an error");
            ErrorLog.LogWarning("warning filtered out");
            ErrorLog.LogDebug("debug filtered out");
            ErrorLog.Log(ErrorLogType.eInfo, "Loader.Run", "with function");
            // EnableLogType and DisableLogType each change one flag of the current filter at once,
            // so the warning after this point is written and the error is not.
            ErrorLog.EnableLogType(ErrorLogType.Warning);
            ErrorLog.DisableLogType(ErrorLogType.eError);
            ErrorLog.LogWarning("warning now on");
            ErrorLog.LogError("error now off");

            var log = TestLog.Read();
            Assert.Contains("Info: \tplain info", log);
            Assert.Contains("Error: \tan error", log);
            Assert.Contains("Info: \tIn Loader.Run: with function", log);
            Assert.Contains("Warning: \twarning now on", log);
            Assert.DoesNotContain("filtered out", log);
            Assert.DoesNotContain("error now off", log);
        }

        [Fact]
        public void FilterFlagsAcceptBothEnumSpellings()
        {
            // SetLogOptions takes the raw flag bits. IsEnabled is expected to be false for None
            // and for a combination in which none of the flags is set.
            ErrorLog.SetLogOptions((uint)(ErrorLogType.Debug | ErrorLogType.ePerformance));
            Assert.True(ErrorLog.IsEnabled(ErrorLogType.eDebug));
            Assert.True(ErrorLog.IsEnabled(ErrorLogType.Performance));
            Assert.False(ErrorLog.IsEnabled(ErrorLogType.Error | ErrorLogType.eInfo));
            Assert.False(ErrorLog.IsEnabled(ErrorLogType.None));
        }

        [Fact]
        public void ExceptionsAreLoggedWithTheirInnerAndAggregatedExceptions()
        {
            TestLog.UseNewFolder(ErrorLogType.Exception);
            var first = new InvalidOperationException("first", new IOException("first cause"));
            ErrorLog.Log("Job.Run", new AggregateException("all failed", first, new TimeoutException("second")));
            ErrorLog.Log(null, new Exception("no function"));

            // The text after the marker is kept for each line: "Exception: " plus the tab is 12
            // characters, so IndexOf + 12 lands on the first character of the message.
            var lines = TestLog.Read().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var messages = Array.ConvertAll(lines, l => l.Substring(l.IndexOf("Exception: \t") + 12));
            // Expected order: the aggregate, whose .NET message appends each inner message in
            // parentheses; then its inner chain, one more tab per level; then each aggregated
            // exception again, under "Aggregated Exception <Type>:" with its own chain. A null
            // function drops the "In ...:" prefix.
            Assert.Equal(new[] {
                "In Job.Run: all failed (first) (second)",
                "In Job.Run: \tfirst",
                "In Job.Run: \t\tfirst cause",
                "In Aggregated Exception InvalidOperationException:: first",
                "In Aggregated Exception InvalidOperationException:: \tfirst cause",
                "In Aggregated Exception TimeoutException:: second",
                "no function" }, messages);
        }

        [Fact]
        public void ThreadInfoMillisecondsAndFileNameWithoutPid()
        {
            TestLog.UseNewFolder(ErrorLogType.eInfo);
            ErrorLog.LogFileUsePID = false;
            ErrorLog.LogTimeShowMilliseconds = true;
            ErrorLog.SetLogThreadInfo(true);
            // Set only when empty, so a name the runner already gave the thread is kept.
            if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "tester";
            try
            {
                Assert.Equal(DateTime.Today.ToString("MM-dd-yyyy") + ".log", ErrorLog.CurrentLogFileName);
                ErrorLog.Log("with thread");
                ErrorLog.SetLogThreadInfo(false);
                ErrorLog.LogTimeShowMilliseconds = false;
                ErrorLog.Log("without thread");
                var log = TestLog.Read();
                // With both options on, the time carries three millisecond digits and a "Thread
                // Id=..., Name=..." field comes before the type. The next regex checks that both
                // are gone once turned off.
                Assert.Matches(@"\t\d{1,2}:\d\d:\d\d\.\d{3}\tThread Id=" + Thread.CurrentThread.ManagedThreadId + ", Name=" + Thread.CurrentThread.Name + @"\tInfo: \twith thread", log);
                Assert.Matches(@"\t\d{1,2}:\d\d:\d\d\tInfo: \twithout thread", log);
            }
            finally
            {
                // LogFileUsePID is static, so it is restored for tests that expect the PID in the
                // file name.
                ErrorLog.LogFileUsePID = true;
            }
        }

        [Fact]
        public void UserInterfaceGetsMessagesInOrderAndByEvent()
        {
            TestLog.UseNewFolder(ErrorLogType.eInfo | ErrorLogType.eWarning);
            // GetNextMessage returns "" once its queue is empty; draining it here drops entries
            // left by earlier tests.
            while (ErrorLog.GetNextMessage() != "") { }

            var received = new List<ErrorLog.LogEntry>();
            var done = new ManualResetEvent(false);
            // Allows for the event firing after Log returns and with several entries per call:
            // entries are gathered under a lock, and the event is signalled once three have
            // arrived.
            ErrorLog.LogEventHandler handler = entries =>
            {
                lock (received)
                {
                    received.AddRange(entries);
                    if (received.Count >= 3) done.Set();
                }
            };
            ErrorLog.MessageLogged += handler;
            try
            {
                ErrorLog.Log("first");
                ErrorLog.LogWarning("second");
                // The false argument keeps this entry out of the GetNextMessage queue, but
                // MessageLogged still receives it.
                ErrorLog.Log(ErrorLogType.eInfo, "not for the list", false);
                Assert.True(done.WaitOne(5000));
            }
            finally
            {
                ErrorLog.MessageLogged -= handler;
            }

            Assert.EndsWith("Info: \tfirst", ErrorLog.GetNextMessage());
            Assert.EndsWith("Warning: \tsecond", ErrorLog.GetNextMessage());
            Assert.Equal("", ErrorLog.GetNextMessage());
            Assert.Equal(new[] { "first", "second", "not for the list" }, received.ConvertAll(e => e.Message).ToArray());
            Assert.Equal(ErrorLogType.eWarning, received[1].Type);
        }

        [Fact]
        public void ClearCurrentLogAndFlushOldLogsKeepTheFiles()
        {
            var dir = TestLog.UseNewFolder(ErrorLogType.eInfo);
            ErrorLog.Log("before clear");
            ErrorLog.ClearCurrentLog();
            ErrorLog.Log("after clear");
            Assert.DoesNotContain("before clear", TestLog.Read());
            Assert.Contains("after clear", TestLog.Read());

            var old = Path.Combine(dir, "01-01-2020.log");
            File.WriteAllText(old, "old");
            // Both files are three days old, older than the cutoff of yesterday. Only the .log
            // file is expected to go; the text file and today's current log must survive.
            File.SetLastWriteTime(old, DateTime.Today.AddDays(-3));
            var keptText = Path.Combine(dir, "notes.txt");
            File.WriteAllText(keptText, "not a log");
            File.SetLastWriteTime(keptText, DateTime.Today.AddDays(-3));

            ErrorLog.FlushOldLogs(DateTime.Today.AddDays(-1));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(keptText));
            Assert.True(File.Exists(Path.Combine(dir, ErrorLog.CurrentLogFileName)));
        }

        [Fact]
        public void ShowCurrentLogOpensTheFileInNotepad()
        {
            var trace = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".trace");
            // Set before the launch so the started process inherits it; that process is expected
            // to write the path it was given to this file.
            Environment.SetEnvironmentVariable("NOTEPAD_TRACE", trace);
            var dir = TestLog.UseNewFolder(ErrorLogType.eInfo);
            ErrorLog.Log("to show");

            ErrorLog.ShowCurrentLog();

            // Polls for up to 50 × 100 ms, about 5 s. The expected path joins dir and the file
            // name with nothing between them, so the folder from UseNewFolder must end with a
            // separator.
            for (int i = 0; i < 50 && !File.Exists(trace); i++) Thread.Sleep(100);
            Assert.Equal(dir + ErrorLog.CurrentLogFileName, File.ReadAllText(trace).Trim());
        }

        [Fact]
        public void EmailsMessagesInTheEmailFilter()
        {
            // -u keeps Python's output unbuffered, so each printed mail line reaches
            // OutputDataReceived at once. -n skips aiosmtpd's setuid step. Port 25 is used because
            // SetEmailOptions below is given only a host.
            var smtp = new Process
            {
                StartInfo = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            var mail = new StringBuilder();
            smtp.OutputDataReceived += (s, e) => { lock (mail) mail.AppendLine(e.Data); };
            smtp.Start();
            smtp.BeginOutputReadLine();
            try
            {
                WaitForPort(25);
                TestLog.UseNewFolder(ErrorLogType.eError | ErrorLogType.eInfo);
                ErrorLog.SetEmailOptions(ErrorLogType.eError, "127.0.0.1", "log@backend.test", "ops@backend.test", "Backend log");
                ErrorLog.SetEmailCredentials("", "");
                // A fresh id per run stops output from another run from satisfying the wait or the
                // asserts.
                var id = Guid.NewGuid().ToString("N");
                ErrorLog.LogError("disk failed " + id);
                ErrorLog.Log("info is not mailed " + id);

                string text = "";
                for (int i = 0; i < 100 && !text.Contains("disk failed " + id); i++)
                {
                    Thread.Sleep(100);
                    lock (mail) text = mail.ToString();
                }
                Assert.Contains("Subject: Backend log", text);
                Assert.Contains("disk failed " + id, text);
                Assert.DoesNotContain("info is not mailed", text);
            }
            finally
            {
                // Email options are static; eNone turns mailing off so later tests do not try to
                // reach the killed server.
                ErrorLog.SetEmailOptions(ErrorLogType.eNone, "", "", "", "");
                smtp.Kill();
            }
        }

        /// <summary>
        /// Tries to connect up to 100 times, 100 ms apart, and returns quietly if the port never
        /// opens, which leaves the failure to the asserts that follow.
        /// </summary>
        static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
