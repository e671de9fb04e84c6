/*
 * Sets a log folder, a type filter and millisecond timestamps on the static ErrorLog, writes one
 * message of each kind plus a nested exception, and prints the resulting file. The debug line
 * never reaches the file because eDebug is left out of the filter.
 */
using System;
using System.IO;
using MineRia;

namespace MineRiaExample
{
    /// <summary>
    /// Writes typed messages with ErrorLog to a log folder of your choosing and prints the log file.
    /// Usage: MineRiaExample.exe [logFolder]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ErrorLog.LogFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "mineria-example");
            ErrorLog.SetLogFilter(ErrorLogType.eError | ErrorLogType.eWarning | ErrorLogType.eInfo | ErrorLogType.eException);
            ErrorLog.LogTimeShowMilliseconds = true;

            ErrorLog.Log("Example started");
            ErrorLog.LogWarning("Disk space is low");
            ErrorLog.LogError("Could not open the settings file");
            ErrorLog.LogDebug("Not written: eDebug is not in the filter");
            // Logged under Program.Main as its function; the inner IOException is written as well,
            // on its own line indented one tab below the outer one.
            ErrorLog.Log("Program.Main", new InvalidOperationException("Outer failure", new IOException("Inner cause")));

            string file = Path.Combine(ErrorLog.LogFolder, ErrorLog.CurrentLogFileName);
            Console.WriteLine("Log file: " + file);
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                Console.Write(reader.ReadToEnd());
            }
        }
    }
}
