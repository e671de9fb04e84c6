/*
 * Logs one timed block that runs past its minimum and one that stops under it, then prints the
 * whole current log file. Only the first block should appear there, as an "N ms: ..." Performance
 * line.
 */
using System;
using System.IO;
using System.Threading;
using BLPerformance;
using MineRia;

namespace BLPerformanceExample
{
    /// <summary>
    /// Times a block with PerformanceTimer and prints the "N ms: ..." line it wrote to the log.
    /// Usage: BLPerformanceExample.exe [logFolder]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ErrorLog.LogFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "blperformance-example");
            ErrorLog.SetLogFilter(ErrorLogType.Performance);

            // The argument is the minimum in milliseconds; the 150 ms sleep below is well over 10,
            // so StopTimer writes a line.
            var timer = PerformanceTimer.Start(10);
            Thread.Sleep(150);
            timer.StopTimer("slow block finished");

            PerformanceTimer.Start(10000).StopTimer("quick block, under the minimum, not logged");

            string file = Path.Combine(ErrorLog.LogFolder, ErrorLog.CurrentLogFileName);
            Console.WriteLine("Log file: " + file);
            // FileShare.ReadWrite lets this read succeed even while the logger still holds the
            // file open.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                Console.Write(reader.ReadToEnd());
            }
        }
    }
}
