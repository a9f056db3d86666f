/*
 * Checks that a process is allowed by its image and not by the name it reports. The test process's
 * own image passes under the exam browser's name but not under the browser's name, the readiness
 * check's name or an unknown name. The readiness-check identity is refused for a wrong name, a
 * wrong folder or an unsigned file, each with its own reason text.
 */
using System;
using System.Diagnostics;
using System.IO;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.ProcessUtils;
using SebWindowsClient.XULRunnerCommunication;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class AllowedProcessTests
    {
        [Fact]
        public void NameIsAllowedOnlyWithTheRightImage()
        {
            // The browser launch status is shared static state, so it is saved here and put back
            // in finally for the tests that follow.
            BrowserLaunchStatus launched = SEBSettings.browserLaunchStatus;
            try
            {
                using (Process own = Process.GetCurrentProcess())
                {
                    Assert.True(AllowedProcessIdentity.IsAllowedWhileRunningSeb(own, "secureexambrowser"));
                    // A recorded launch path that differs from the test process's image must make
                    // the browser name fail.
                    SEBSettings.browserLaunchStatus = new BrowserLaunchStatus { resolvedPath = "/opt/exam-test/browser/chrome.exe" };
                    Assert.False(AllowedProcessIdentity.IsAllowedWhileRunningSeb(own, "chrome"));
                    Assert.False(AllowedProcessIdentity.IsAllowedWhileRunningSeb(own, "nortaracheck"));
                    Assert.False(AllowedProcessIdentity.IsAllowedWhileRunningSeb(own, "unknowntool"));

                    // With no recorded launch path the browser is checked by its signature, which this image lacks.
                    SEBSettings.browserLaunchStatus = null;
                    Assert.False(AllowedProcessIdentity.IsAllowedWhileRunningSeb(own, "chrome"));
                }
            }
            finally
            {
                SEBSettings.browserLaunchStatus = launched;
            }
        }

        [Fact]
        public void ReadinessCheckNeedsItsFolderAndGarveTosSignature()
        {
            // A quoted name keeps its commas: "GarveTo, Other Ltd" is not GarveTo.
            Assert.Equal("GarveTo, Other Ltd", new SignatureResult { SignerSubject = "CN=\"GarveTo, Other Ltd\", O=Other" }.SignerName);
            // A comma inside quotes is part of the value, so the O= text inside the quoted CN is
            // not read as a component and the real O value is returned.
            Assert.Equal("Other", SignatureResult.RdnValue("CN=\"Other, O=GarveTo\", O=Other", "O="));

            string reason;
            Assert.False(NortaRaImageIdentity.IsTrustedNortaRaImage("/tmp/nortaracheck.exe", "notepad", out reason));
            Assert.Equal("not a readiness-check process name", reason);
            Assert.False(NortaRaImageIdentity.IsTrustedNortaRaImage("/tmp/nortaracheck.exe", "nortaracheck", out reason));
            Assert.Contains("not where nortaracheck is installed", reason);

            // The file must sit under the readiness check's folder in local application data to
            // get past the folder rule, so a fresh subfolder holding unsigned text is made there.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaRa");
            bool createdRoot = !Directory.Exists(root);
            string image = Path.Combine(root, Guid.NewGuid().ToString("N"), "nortaracheck.exe");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(image));
                File.WriteAllText(image, "not signed");
                Assert.False(NortaRaImageIdentity.IsTrustedNortaRaImage(image, "nortaracheck", out reason));
                Assert.Contains("is not validly signed by GarveTo", reason);
            }
            finally
            {
                // The whole root is removed only when this test created it; otherwise only the
                // fresh subfolder goes, and any existing install stays untouched.
                Directory.Delete(createdRoot ? root : Path.GetDirectoryName(image), true);
            }
        }
    }
}
