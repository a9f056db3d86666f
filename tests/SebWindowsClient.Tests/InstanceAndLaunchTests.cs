/*
 * Checks the single-instance gate against a mutex that another thread holds. It also checks
 * duplicate-launch throttling, which counts every attempt but shows each argument's notice only
 * once within its cooldown.
 */
using System;
using System.Threading;
using SebWindowsClient.DiagnosticsUtils;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class InstanceAndLaunchTests
    {
        [Fact]
        public void SecondInstanceStandsDownUntilTheOwnerLetsGo()
        {
            // Mono's named mutexes are per process, so the "first SEB" is another thread of this one.
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The owner thread creates the named mutex and holds it until release is set. It
                // sets held once it owns the mutex, so the gate is tried only after that.
                var owner = new Thread(() =>
                {
                    using (var mutex = new Mutex(true, @"Local\SebWindowsClient.PrimaryInstance"))
                    {
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                owner.Start();
                held.Wait();

                Assert.False(PrimaryInstanceGate.Initialize());

                release.Set();
                owner.Join();
                // After the owner lets go, Recheck takes the gate.
                Assert.True(PrimaryInstanceGate.Recheck());
            }
        }

        [Fact]
        public void RepeatedLinkIsCountedButShownOnce()
        {
            string link = "seb://exam.invalid/" + Guid.NewGuid();
            int attempts = DuplicateLaunchMonitor.AttemptCount;
            int suppressed = DuplicateLaunchMonitor.SuppressedNoticeCount;

            Assert.True(DuplicateLaunchMonitor.ShouldShowNotice(link));
            Assert.False(DuplicateLaunchMonitor.ShouldShowNotice(link));
            // Both calls count as attempts, and only the second is suppressed.
            Assert.Equal(attempts + 2, DuplicateLaunchMonitor.AttemptCount);
            Assert.Equal(suppressed + 1, DuplicateLaunchMonitor.SuppressedNoticeCount);

            // CountUndeliverable adds one attempt and one suppressed notice.
            DuplicateLaunchMonitor.CountUndeliverable();
            Assert.Equal(attempts + 3, DuplicateLaunchMonitor.AttemptCount);
            Assert.Equal(suppressed + 2, DuplicateLaunchMonitor.SuppressedNoticeCount);
            // The cooldown of the notice that was shown still holds.
            Assert.False(DuplicateLaunchMonitor.ShouldShowNotice(link));
            // The cooldown is per argument, so a different link is shown at once.
            Assert.True(DuplicateLaunchMonitor.ShouldShowNotice(link + "/other"));
        }
    }
}
