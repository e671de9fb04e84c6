/*
 * Times a code span and logs its duration under the performance log type when that type is enabled
 * and the span reached the minimum length. When logging is off no stopwatch is created, so
 * StopTimer does nothing and ElapsedMilliseconds returns 0.
 */
using System.Diagnostics;
using MineRia;

namespace BLPerformance
{
    public class PerformanceTimer
    {
        public static PerformanceTimer Start(long minimumElapsedMs = 5, bool isLogTimePrefixApplied = true)
        {
            PerformanceTimer timer = new PerformanceTimer(minimumElapsedMs, isLogTimePrefixApplied);
            timer.StartTimer();

            return timer;
        }

        private Stopwatch stopwatch;
        private readonly bool isLogEnabled;
        private readonly bool isLogTimePrefixed = true;
        private readonly long minElapsedMs;
        private long elapsedMs;

        public PerformanceTimer(long minimumElapsedMs = 5, bool isLogTimePrefixApplied = true)
        {
            // Read once here, so enabling the log later leaves this timer silent.
            isLogEnabled = ErrorLog.IsEnabled(ErrorLogType.Performance);
            isLogTimePrefixed = isLogTimePrefixApplied;
            minElapsedMs = minimumElapsedMs;
        }

        public void StartTimer()
        {
            if (isLogEnabled)
            {
                stopwatch = Stopwatch.StartNew();
            }
        }

        public void StopTimer(string messageStub)
        {
            if (stopwatch != null)
            {
                stopwatch.Stop();

                elapsedMs = stopwatch.ElapsedMilliseconds;

                if((elapsedMs >= minElapsedMs) && !string.IsNullOrWhiteSpace(messageStub))
                {
                    // The stub is a format string: with the prefix, 42 ms gives "    42 ms: "
                    // before it; without the prefix, the stub may place the time itself via {0}.
                    ErrorLog.Log(ErrorLogType.Performance, string.Format((isLogTimePrefixed ? "{0,6} ms: " : "") + messageStub, elapsedMs));
                }
            }
        }

        public long ElapsedMilliseconds { get { return stopwatch != null ? stopwatch.ElapsedMilliseconds : 0; } }
    }
}
