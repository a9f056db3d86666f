/*
 * Makes the termination decision from the exam's switches, the process's trust classification and
 * three signals. It checks the switches first, then the identity of the image, then its trust
 * class. IsSebOrExamBrowserImage keeps the client's own image and the launched browser out of
 * reach whatever the other inputs are.
 */
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.XULRunnerCommunication;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>Decides whether SEB may terminate a suspicious image.</summary>
    internal static class SuspiciousProcessEnforcer
    {
        /// <summary>The path is SEB's own executable or the exam browser recorded at launch.</summary>
        public static bool IsSebOrExamBrowserImage(string imagePath)
        {
            if (ProcessImagePath.SamePath(imagePath, AllowedProcessIdentity.OwnImagePath))
            {
                return true;
            }
            BrowserLaunchStatus status = SEBSettings.browserLaunchStatus;
            // Before the browser launch status exists, only the client's own image matches.
            return status != null && ProcessImagePath.SamePath(imagePath, status.resolvedPath);
        }

        /// <summary>
        /// Whether SEB may terminate the image. The first rule that applies refuses, and refusal says which.
        /// </summary>
        public static bool MayTerminate(ProcessClassification classification, string processNameLower, bool evasionSignal,
            bool restartLoopSignal, bool remoteAccessSignal, out string refusal)
        {
            refusal = null;
            // Because the switches are checked first, a refusal names the switch even for an
            // unidentifiable image. For example, a remote-access signal with suspicious kills on
            // and remote-access kills off stops at the second rule.
            if (!SEBSettings.enforceSuspiciousProcessKills)
            {
                refusal = "suspicious-process enforcement is off for this exam";
            }
            else if (remoteAccessSignal && !SEBSettings.enforceRemoteAccessKills)
            {
                refusal = "remote-access enforcement is off for this exam";
            }
            else if (classification == null || string.IsNullOrWhiteSpace(classification.ImagePath))
            {
                refusal = "no image path to identify the process by";
            }
            else if (IsSebOrExamBrowserImage(classification.ImagePath))
            {
                refusal = "the image is SEB or the exam browser";
            }
            else if (classification.TrustClass == ProcessTrustClass.Unidentifiable)
            {
                refusal = "the image could not be identified";
            }
            else if (classification.TrustClass == ProcessTrustClass.MicrosoftSystem)
            {
                refusal = "the image is validly signed by Microsoft";
            }
            else if (classification.TrustClass == ProcessTrustClass.TrustedPublisherInstalled && !remoteAccessSignal)
            {
                refusal = "signed, installed software is terminated only on a remote-access finding";
            }
            else if ((classification.TrustClass == ProcessTrustClass.TrustedPublisherInUserLocation
                    || classification.TrustClass == ProcessTrustClass.UnsignedInInstalledLocation)
                && !evasionSignal && !restartLoopSignal && !remoteAccessSignal)
            {
                refusal = "no corroborating signal (evasion, restart loop or remote access)";
            }
            // True exactly when no rule set a refusal, in which case refusal stays null.
            return refusal == null;
        }
    }
}
