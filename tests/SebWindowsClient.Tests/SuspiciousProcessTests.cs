/*
 * Tests for the suspicious-process monitor and enforcer. They cover how observations are recorded
 * for each trust class, how remote-access findings are flagged under the two enforcement settings,
 * the order in which MayTerminate refuses, giving up on repeated kill failures, and listing
 * repeated starts. SuspiciousProcessMonitor and SEBSettings are static and keep their state
 * between tests. Each test therefore works on image paths of its own and sets the enforcement
 * flags back to false afterwards.
 */
using System;
using System.IO;
using System.Linq;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.ProcessUtils;
using SebWindowsClient.XULRunnerCommunication;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class SuspiciousProcessTests
    {
        /// <summary>
        /// A null imagePath gets a new GUID folder on each call. Because the monitor's records
        /// build up across tests, this keeps each record apart, so Single and DoesNotContain match
        /// only what the calling test recorded.
        /// </summary>
        private static ProcessClassification Classified(ProcessTrustClass trustClass, string imagePath = null)
        {
            return new ProcessClassification
            {
                ImagePath = imagePath ?? "/opt/exam-test/" + Guid.NewGuid() + "/tool.exe",
                TrustClass = trustClass
            };
        }

        [Fact]
        public void ObservationsAreRecordedByTrust()
        {
            var unsigned = Classified(ProcessTrustClass.UnsignedInUserWritableLocation);
            var trusted = Classified(ProcessTrustClass.TrustedPublisherInstalled);
            // The counter is shared and keeps growing, so the test reads it first and checks the
            // change rather than an absolute value.
            int unidentifiable = SuspiciousProcessMonitor.UnidentifiableObservationCount;

            // The evidence is stored as "kind: detail", which the assertion below checks as
            // "overlay: window above the exam".
            SuspiciousProcessMonitor.RecordObservation(unsigned, "tool", "overlay", "window above the exam");
            SuspiciousProcessMonitor.RecordObservation(trusted, "tool", "overlay", "window above the exam");
            // Of the three calls, only this one raises UnidentifiableObservationCount. If the
            // counter was 5 before, it must be 6 afterwards, not 7 or 8.
            SuspiciousProcessMonitor.RecordObservation(Classified(ProcessTrustClass.Unidentifiable), "tool", "overlay", null);

            var recorded = SuspiciousProcessMonitor.SnapshotSuspicious();
            var record = recorded.Single(r => r.FullPath == unsigned.ImagePath);
            Assert.Equal(new[] { "overlay: window above the exam" }, record.Evidence);
            // An ordinary observation of an installed trusted-publisher process does not put it on
            // the suspicious list.
            Assert.DoesNotContain(recorded, r => r.FullPath == trusted.ImagePath);
            Assert.Equal(unidentifiable + 1, SuspiciousProcessMonitor.UnidentifiableObservationCount);
        }

        [Fact]
        public void RemoteAccessFindingIsFlaggedOnlyWhenBothEnforcementsAreOn()
        {
            // The finally block sets both flags back to false. It does not restore their earlier
            // values.
            try
            {
                SEBSettings.enforceSuspiciousProcessKills = true;
                SEBSettings.enforceRemoteAccessKills = true;
                var flagged = Classified(ProcessTrustClass.TrustedPublisherInstalled);
                // With both settings on, a remote-access finding is flagged even for a
                // trusted-publisher process, and its verdict is "terminate".
                Assert.True(SuspiciousProcessMonitor.RecordRemoteAccessObservation(flagged, "remotetool", "9 pts", "RemoteSvc"));
                Assert.True(SuspiciousProcessMonitor.IsFlaggedForTermination(flagged.ImagePath, "remotetool"));
                Assert.Equal("terminate", SuspiciousProcessMonitor.SnapshotSuspicious().Single(r => r.FullPath == flagged.ImagePath).Verdict);

                SEBSettings.enforceRemoteAccessKills = false;
                // This uses a fresh classification with a new path, so the record checked below
                // cannot be the one flagged above.
                var reported = Classified(ProcessTrustClass.TrustedPublisherInstalled);
                Assert.False(SuspiciousProcessMonitor.RecordRemoteAccessObservation(reported, "remotetool", "9 pts", null));
                Assert.False(SuspiciousProcessMonitor.IsFlaggedForTermination(reported.ImagePath, "remotetool"));
                SuspiciousProcess record = SuspiciousProcessMonitor.SnapshotSuspicious().Single(r => r.FullPath == reported.ImagePath);
                Assert.Equal("report-only", record.Verdict);
                Assert.Contains("remote-access enforcement is off", record.VerdictReason);
            }
            finally
            {
                SEBSettings.enforceSuspiciousProcessKills = false;
                SEBSettings.enforceRemoteAccessKills = false;
            }
        }

        /// <summary>
        /// trustClass is typed object so a row can pass null. A null value means no classification
        /// at all, which leads to the "no image path" refusal. A null refusalPart means termination
        /// is allowed.
        /// </summary>
        [Theory]
        // Each case would also trip the rules after the one that refuses it.
        [InlineData(false, true, null, false, false, true, "suspicious-process enforcement is off")]
        [InlineData(true, false, null, false, false, true, "remote-access enforcement is off")]
        [InlineData(true, true, null, false, false, false, "no image path")]
        [InlineData(true, true, ProcessTrustClass.Unidentifiable, true, false, false, "SEB or the exam browser")]
        [InlineData(true, true, ProcessTrustClass.Unidentifiable, false, false, false, "could not be identified")]
        [InlineData(true, true, ProcessTrustClass.MicrosoftSystem, false, false, false, "signed by Microsoft")]
        [InlineData(true, true, ProcessTrustClass.TrustedPublisherInstalled, false, false, false, "only on a remote-access finding")]
        [InlineData(true, true, ProcessTrustClass.TrustedPublisherInUserLocation, false, false, false, "no corroborating signal")]
        [InlineData(true, true, ProcessTrustClass.UnsignedInInstalledLocation, false, false, false, "no corroborating signal")]
        [InlineData(true, true, ProcessTrustClass.UnsignedInInstalledLocation, false, true, false, null)]
        [InlineData(true, true, ProcessTrustClass.UnsignedInUserWritableLocation, false, false, false, null)]
        public void MayTerminateRefusesInOrder(bool enforceKills, bool enforceRemoteAccess, object trustClass,
            bool isExamBrowser, bool restartLoop, bool remoteAccess, string refusalPart)
        {
            // The launch status is saved here and put back in finally, because the test replaces
            // it with one whose resolvedPath matches the exam-browser row.
            BrowserLaunchStatus launched = SEBSettings.browserLaunchStatus;
            try
            {
                SEBSettings.enforceSuspiciousProcessKills = enforceKills;
                SEBSettings.enforceRemoteAccessKills = enforceRemoteAccess;
                SEBSettings.browserLaunchStatus = new BrowserLaunchStatus { resolvedPath = "/opt/exam-test/browser/chrome.exe" };
                // When isExamBrowser is true, the image path equals the resolvedPath set above.
                // That makes an unidentifiable process count as the exam browser and gives the
                // refusal that names SEB.
                ProcessClassification classification = trustClass != null
                    ? Classified((ProcessTrustClass)trustClass, isExamBrowser ? "/opt/exam-test/browser/chrome.exe" : null)
                    : null;

                string refusal;
                bool allowed = SuspiciousProcessEnforcer.MayTerminate(classification, "tool", false, restartLoop, remoteAccess, out refusal);

                // The call must be allowed exactly when no refusal text is expected, and in that
                // case refusal must be null.
                Assert.Equal(refusalPart == null, allowed);
                if (refusalPart == null) Assert.Null(refusal);
                else Assert.Contains(refusalPart, refusal);
            }
            finally
            {
                SEBSettings.enforceSuspiciousProcessKills = false;
                SEBSettings.enforceRemoteAccessKills = false;
                SEBSettings.browserLaunchStatus = launched;
            }
        }

        /// <summary>
        /// SEB's own image path is refused even with the most suspicious trust class and the
        /// restart-loop flag set.
        /// </summary>
        [Fact]
        public void SebItselfIsNeverTerminated()
        {
            try
            {
                SEBSettings.enforceSuspiciousProcessKills = true;
                string refusal;
                Assert.False(SuspiciousProcessEnforcer.MayTerminate(
                    Classified(ProcessTrustClass.UnsignedInUserWritableLocation, AllowedProcessIdentity.OwnImagePath), "seb", true, true, false, out refusal));
                Assert.Contains("SEB or the exam browser", refusal);
            }
            finally
            {
                SEBSettings.enforceSuspiciousProcessKills = false;
            }
        }

        [Fact]
        public void ThreeKillFailuresGiveUpUntilAKillWorks()
        {
            // The image path is unique to this run, so failure records left by other tests do not
            // change the count.
            string image = "/opt/exam-test/" + Guid.NewGuid() + "/stubborn.exe";
            // Every attempt up to MaxKillAttemptsPerImage is still allowed. Each recorded failure
            // moves the image closer to the limit.
            for (int i = 0; i < SuspiciousProcessMonitor.MaxKillAttemptsPerImage; i++)
            {
                Assert.True(SuspiciousProcessMonitor.MayAttemptKill(image, "stubborn"));
                SuspiciousProcessMonitor.RecordKillFailure(image, "stubborn", "access denied");
            }
            // Once the limit is reached, further attempts are refused and the failure record is
            // marked GaveUp.
            Assert.False(SuspiciousProcessMonitor.MayAttemptKill(image, "stubborn"));
            Assert.True(SuspiciousProcessMonitor.SnapshotKillFailures().Single(r => r.FullPath == image).GaveUp);

            // A successful kill clears the failure record, so attempts are allowed again and the
            // image no longer appears among the failures.
            SuspiciousProcessMonitor.RecordKillSucceeded(image, "stubborn");
            Assert.True(SuspiciousProcessMonitor.MayAttemptKill(image, "stubborn"));
            Assert.DoesNotContain(SuspiciousProcessMonitor.SnapshotKillFailures(), r => r.FullPath == image);
        }

        [Fact]
        public void SecondStartIsListed()
        {
            // The image is a real temporary file, deleted in finally, so the path is unique and
            // exists on disk.
            string image = Path.GetTempFileName();
            try
            {
                SuspiciousProcessMonitor.RecordProcessStart(null, "restarter", image);
                // A single start is not listed as repeated.
                Assert.DoesNotContain(SuspiciousProcessMonitor.SnapshotRepeatedlyStarted(), r => r.FullPath == image);
                SuspiciousProcessMonitor.RecordProcessStart(null, "restarter", image);
                // The second start of the same image lists it, with NoOfTimesStarted equal to 2.
                Assert.Equal(2, SuspiciousProcessMonitor.SnapshotRepeatedlyStarted().Single(r => r.FullPath == image).NoOfTimesStarted);
            }
            finally
            {
                File.Delete(image);
            }
        }
    }
}
