/*
 * Checks that PerformanceTimer writes a Performance line only when that type is enabled and the
 * block ran past the minimum given to Start.
 */
using System.Threading;
using BLPerformance;
using MineRia;
using Xunit;

namespace Tests
{
    public class PerformanceTimerTests
    {
        [Fact]
        public void BlockOverTheMinimumLogsAPerformanceLine()
        {
            TestLog.UseNewFolder(ErrorLogType.ePerformance);
            var timer = PerformanceTimer.Start(20);
            Thread.Sleep(60);
            // The message is formatted, so the doubled braces come out as {rows}.
            timer.StopTimer("loaded {{rows}}");
            Assert.Matches(@"Performance: \t +\d+ ms: loaded \{rows\}", TestLog.Read());
        }

        [Fact]
        public void NothingIsLoggedUnderTheMinimumOrWithPerformanceOff()
        {
            TestLog.UseNewFolder(ErrorLogType.ePerformance);
            PerformanceTimer.Start(10000).StopTimer("too quick");

            ErrorLog.SetLogFilter(ErrorLogType.Error);
            // Started while Performance is off, this timer stays at 0 ms and logs nothing, even
            // though the type is enabled again before StopTimer.
            var off = PerformanceTimer.Start(0);
            Thread.Sleep(20);
            ErrorLog.EnableLogType(ErrorLogType.Performance);
            off.StopTimer("logging was off");
            Assert.Equal(0, off.ElapsedMilliseconds);
            Assert.Equal(string.Empty, TestLog.Read());
        }
    }
}
