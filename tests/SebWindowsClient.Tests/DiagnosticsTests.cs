/*
 * Exercises the diagnostic helpers through their static state: the assembly pre-flight and its
 * operator text, the clock change count, the virtual MAC check, the readiness-check activity log
 * and the watchdog health monitor. Several checks compare against values taken before the test
 * rather than absolute counts, because the counters are shared and other tests may already have
 * moved them.
 */
using System;
using SebWindowsClient.DiagnosticsUtils;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void PreflightFindsTheFiveAssembliesAndDescribesProblems()
        {
            // A real pre-flight in the test run must find no problem.
            Assert.False(AssemblyPreflight.Run().AnyProblem);

            var result = new AssemblyPreflight.Result();
            result.Blocked.Add("Fleck");
            result.Failed.Add("Ionic.Zip");
            // Blocked and failed names both appear as file names with the .dll suffix, next to a
            // folder hint. An empty result gives an empty string.
            string text = AssemblyPreflight.DescribeForOperator(result);
            Assert.Contains("Fleck.dll", text);
            Assert.Contains("Ionic.Zip.dll", text);
            Assert.Contains(@"%AppData%\SecureExamBrowser\", text);
            Assert.Equal(string.Empty, AssemblyPreflight.DescribeForOperator(new AssemblyPreflight.Result()));
        }

        [Fact]
        public void ClockWithoutJumpCountsNone()
        {
            ClockChangeMonitor.Start();
            int before = ClockChangeMonitor.ClockChangeCount;
            // Reconcile with no clock jump since Start must leave the count unchanged.
            ClockChangeMonitor.Reconcile();
            Assert.Equal(before, ClockChangeMonitor.ClockChangeCount);
        }

        [Fact]
        public void VirtualMacIsRecognised()
        {
            Assert.True(NetworkAdapterInventory.ReportedIdentityIsVirtual("08:00:27:12:34:56"));
            Assert.False(NetworkAdapterInventory.ReportedIdentityIsVirtual("3C:22:FB:12:34:56"));
            // A truncated address and an empty one both count as not virtual.
            Assert.False(NetworkAdapterInventory.ReportedIdentityIsVirtual("08:00"));
            Assert.False(NetworkAdapterInventory.ReportedIdentityIsVirtual(""));
        }

        [Fact]
        public void NortaRaActivityIsRecorded()
        {
            DateTime since = DateTime.UtcNow;
            // SnapshotSession may return null before any activity, so a zero baseline is used
            // instead.
            var before = NortaRaActivity.SnapshotSession() ?? new NortaRaActivity.NortaRaSessionActivity();

            NortaRaActivity.RecordStart("nortaracheck", 4242);
            NortaRaActivity.RecordKill("nortaracheck", 4242, "test", "no longer needed");
            NortaRaActivity.RecordStart("notepad", 4343);

            var after = NortaRaActivity.SnapshotSession();
            Assert.Equal(before.StartedCount + 1, after.StartedCount);
            Assert.Equal(before.KilledCount + 1, after.KilledCount);
            Assert.True(NortaRaActivity.WasKilledSince(since));
            string described = NortaRaActivity.DescribeSince(since);
            Assert.Contains("killed nortaracheck (pid 4242) by test: no longer needed", described);
            // Only kills are described, so the start record leaves no trace in the text. The
            // notepad start is not counted at all, since StartedCount grows by one only.
            Assert.DoesNotContain("started", described);

            NortaRaActivity.RecordAttempt("run-1", "finished", "passed", 0, true, false, 10);
            int first = NortaRaActivity.LastAttempt.AttemptCount;
            NortaRaActivity.RecordAttempt("run-2", "finished", "failed", 1, false, true, 20);
            Assert.Equal("run-2", NortaRaActivity.LastAttempt.RunId);
            // Each recorded attempt replaces LastAttempt and carries the attempt count forward by
            // one.
            Assert.Equal(first + 1, NortaRaActivity.LastAttempt.AttemptCount);
        }

        [Fact]
        public void WatchdogStallIsReportedButAPauseIsNot()
        {
            // One watchdog a check and a single wait that overshoots every threshold by far, while
            // each step that must stay quiet finishes far inside its 300 ms interval; the log is read
            // only when all ticks are done.
            string id = "TestWatchDog-" + Guid.NewGuid();
            // Three ids are used: one that ticks normally, one paused across the wait, and one
            // whose tick spans the whole 2-second sleep.
            string stalled = id + "-stalled", paused = id + "-paused", longTick = id + "-long";
            WatchdogHealthMonitor.ReportTickStart(stalled, 300);
            WatchdogHealthMonitor.ReportTickEnd(stalled);
            WatchdogHealthMonitor.ReportTickStart(paused, 300);
            WatchdogHealthMonitor.ReportTickEnd(paused);
            WatchdogHealthMonitor.ReportPaused(paused, "test pause");
            WatchdogHealthMonitor.ReportTickStart(longTick, 300);

            System.Threading.Thread.Sleep(2000);

            WatchdogHealthMonitor.ReportTickStart(stalled, 300);
            WatchdogHealthMonitor.ReportTickEnd(stalled);
            WatchdogHealthMonitor.ReportResumed(paused);
            WatchdogHealthMonitor.ReportTickStart(paused, 300);
            WatchdogHealthMonitor.ReportTickEnd(paused);
            WatchdogHealthMonitor.ReportTickEnd(longTick);

            // The unpaused watchdog's late tick is reported once, the paused one stays silent
            // after resuming, and the long tick is reported when it ends.
            Assert.Equal(1, TestSupport.LogLinesContaining(stalled + ": tick started"));
            Assert.Equal(0, TestSupport.LogLinesContaining(paused + ": tick started"));
            Assert.Equal(1, TestSupport.LogLinesContaining(longTick + ": tick ran"));
        }
    }
}
