/*
 * Answers, once per process, whether the current Windows identity holds the Administrators role,
 * and turns that answer into a sentence for the log.
 */
using System;
using System.Security.Principal;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>Whether SEB runs elevated, which decides whose process images it can read.</summary>
    internal static class SebElevationState
    {
        /// <summary>
        /// Evaluated on first read and then cached. A failure caches false, so an identity that
        /// cannot be queried counts as not elevated.
        /// </summary>
        private static readonly Lazy<bool> Elevated = new Lazy<bool>(() =>
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        });

        internal static bool IsElevated
        {
            get { return Elevated.Value; }
        }

        internal static string Describe()
        {
            return IsElevated
                ? "SEB runs elevated"
                : "SEB does not run elevated, so it cannot read the images of other users' and services' processes";
        }
    }
}
