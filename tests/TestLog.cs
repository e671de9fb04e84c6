/*
 * Helpers that send ErrorLog output to a unique temp folder and read back its current file. The
 * assembly attribute turns off parallel tests because ErrorLog settings and the service URLs are
 * shared statics.
 */
using System;
using System.IO;
using MineRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points ErrorLog at a fresh folder for one test and reads back what it wrote.
    /// </summary>
    public static class TestLog
    {
        public static string UseNewFolder(ErrorLogType filter)
        {
            var dir = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N")) + "/";
            ErrorLog.LogFolder = dir;
            ErrorLog.SetLogFilter(filter);
            return dir;
        }

        public static string Read()
        {
            var file = Path.Combine(ErrorLog.LogFolder, ErrorLog.CurrentLogFileName);
            if (!File.Exists(file))
                return string.Empty;
            // FileShare.ReadWrite allows the read even if ErrorLog still has the file open for
            // writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
