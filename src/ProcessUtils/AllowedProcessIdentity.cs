using System;
using System.Diagnostics;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Identity checks for processes allowed by name while running SEB. The name alone must be
    /// backed by the running image, so that a same-named file elsewhere is not exempted from
    /// kill and tamper detection for the whole exam.
    /// </summary>
    internal static class AllowedProcessIdentity
    {
        private static bool warnedAboutUnknownBrowserPath;

        // SEB's own image path, resolved once per session.
        private static string ownImagePathCache;
        private static bool ownImagePathResolved;

        public static bool IsAllowedWhileRunningSeb(Process process, string processNameLower)
        {
            return IsAllowedWhileRunningSeb(process, processNameLower, null);
        }

        public static bool IsAllowedWhileRunningSeb(Process process, string processNameLower, string hintedImagePath)
        {
            if (string.IsNullOrEmpty(processNameLower)) return false;

            switch (processNameLower)
            {
                case "svchost":      // Windows shared service host
                case "runtimebroker": // UWP broker
                case "netstat":
                    return IsGenuineSystemImage(process, processNameLower, hintedImagePath);

                case "chrome":        // exam browser
                    return IsExamBrowser(process);

                case "secureexambrowser": // SEB's own name
                    return IsOwnImage(process);

                // readiness-check helpers
                case NortaRaActivity.BootstrapProcessName:
                case NortaRaActivity.CheckerProcessName:
                    return IsReadinessCheckHelper(process, processNameLower);

                default:
                    return false; // no identity evidence => no pass
            }
        }

        /// <summary>
        /// Returns true only when the observed image passes the readiness-check helper identity check.
        /// Otherwise the process is not exempt and the rejection reason is logged as a warning.
        /// </summary>
        static bool IsReadinessCheckHelper(Process process, string processNameLower)
        {
            string rejection;
            if (NortaRaImageIdentity.IsTrustedNortaRaImage(ProcessImagePath.GetSafe(process), processNameLower, out rejection))
            {
                return true;
            }

            Logger.AddWarning(String.Format("Process named '{0}' is NOT exempt as a readiness-check helper: {1}.", processNameLower, rejection));
            return false;
        }

        /// <summary>
        /// True when the process image (read with the optional hinted path) is a trusted Windows
        /// system image; read failures are treated as untrusted.
        /// </summary>
        public static bool IsTrustedWindowsSystemImage(Process process, string hintedImagePath)
        {
            try
            {
                string imagePath = ProcessImagePath.GetSafe(process, hintedImagePath);
                return !string.IsNullOrEmpty(imagePath) && TrustedSystemImage.IsTrustedSystemImage(imagePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shared system host names are only exempt when they run from a genuine Windows system
        /// image. An unreadable image path is NOT treated as trusted.
        /// </summary>
        static bool IsGenuineSystemImage(Process process, string processNameLower, string hintedImagePath)
        {
            string image = ProcessImagePath.GetSafe(process, hintedImagePath);
            if (string.IsNullOrEmpty(image))
            {
                Logger.AddWarning(String.Format("Process named '{0}' has an unreadable image path - not treating it as a system process.", processNameLower));
                return false;
            }
            if (TrustedSystemImage.IsTrustedSystemImage(image)) return true;

            Logger.AddWarning(String.Format("Process named '{0}' is running from '{1}', which is not a genuine Windows system image - NOT exempt.", processNameLower, image));
            return false;
        }

        /// <summary>
        /// The configured exam browser is allow-listed by name while it is running, so another
        /// product's Chrome-named process must not inherit that exemption. Preferred identity is the
        /// exact path recorded at launch; when SEB has no recorded path we fall back to the
        /// signature check.
        /// </summary>
        static bool IsExamBrowser(Process process)
        {
            string recorded = null;
            try
            {
                var status = ConfigurationUtils.SEBSettings.browserLaunchStatus;
                if (status != null) recorded = status.resolvedPath;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(recorded))
            {
                string image = ProcessImagePath.GetSafe(process);
                if (string.IsNullOrWhiteSpace(image))
                {
                    if (!warnedAboutUnknownBrowserPath)
                    {
                        warnedAboutUnknownBrowserPath = true;
                        Logger.AddWarning("No exam browser path was recorded at launch and the image of this 'chrome' process cannot be read; allowing it on name alone.");
                    }
                    return true;
                }
                string reason;
                bool signedByGarveTo = ExeIntegrityVerifier.IsSignedByGarveTo(
                    image,
                    ConfigurationUtils.SEBSettings.expectedBrowserAuthenticodeThumbprint,
                    out reason);
                if (!warnedAboutUnknownBrowserPath)
                {
                    warnedAboutUnknownBrowserPath = true;
                    Logger.AddWarning("No exam browser path was recorded at launch, so processes named 'chrome' are being checked by signature instead of by path.");
                }
                if (!signedByGarveTo)
                {
                    Logger.AddWarning(String.Format("Process named 'chrome' at '{0}' has no exam-browser signature ({1}) and no recorded launch path - NOT exempt.", image, reason ?? "unknown"));
                }
                return signedByGarveTo;
            }

            string processImage = ProcessImagePath.GetSafe(process);
            if (ProcessImagePath.SamePath(processImage, recorded)) return true;

            Logger.AddWarning(String.Format("Process named 'chrome' is running from '{0}', not from the exam browser at '{1}' - NOT exempt.", string.IsNullOrEmpty(processImage) ? "<unreadable>" : processImage, recorded));
            return false;
        }

        /// <summary>
        /// Names equal to SEB's own are only SEB itself when the image is SEB's own executable - a
        /// same-named file pointed at by a hacked configuration must still be detected and killed.
        /// </summary>
        static bool IsOwnImage(Process process)
        {
            string own = OwnImagePath;
            if (string.IsNullOrEmpty(own))
            {
                // Identity unverifiable is not identity refuted: keep the allow, but never silently.
                Logger.AddWarning("SEB could not read its own image path, so processes named 'secureexambrowser' are being allowed on name alone.");
                return true;
            }
            string image = ProcessImagePath.GetSafe(process);
            if (ProcessImagePath.SamePath(image, own)) return true;

            Logger.AddWarning(String.Format("Process named 'secureexambrowser' is running from '{0}', not from SEB's own image at '{1}' - NOT exempt.", string.IsNullOrEmpty(image) ? "<unreadable>" : image, own));
            return false;
        }

        internal static string OwnImagePath
        {
            get
            {
                if (ownImagePathResolved) return ownImagePathCache;
                ownImagePathResolved = true;
                try { ownImagePathCache = ProcessImagePath.GetSafe(Process.GetCurrentProcess()); }
                catch { ownImagePathCache = null; }
                return ownImagePathCache;
            }
        }
    }
}
