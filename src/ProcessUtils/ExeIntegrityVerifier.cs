/*
 * Checks a file's Authenticode signature in a fixed order: inconclusive result, chain validity,
 * signer name, then an optional thumbprint. It stops at the first failing check and returns its
 * reason. The signature comes from TrustedSystemImage.GetSignature, and only the thumbprint check
 * reads the certificate directly from the file.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>Whether an executable carries a valid Authenticode signature by GarveTo.</summary>
    internal static class ExeIntegrityVerifier
    {
        private const string GarveTo = "GarveTo";

        public static bool IsSignedByGarveTo(string path, out string reason)
        {
            return IsSignedByGarveTo(path, null, out reason);
        }

        /// <summary>
        /// True only when the signature is valid, the signer is GarveTo and, where expectedThumbprint
        /// is given, the signing certificate has that thumbprint. Otherwise false, with the check that
        /// failed in reason. Never throws.
        /// </summary>
        public static bool IsSignedByGarveTo(string path, string expectedThumbprint, out string reason)
        {
            try
            {
                SignatureResult signature = TrustedSystemImage.GetSignature(path);
                if (signature.Inconclusive)
                {
                    reason = "the signature could not be verified";
                    return false;
                }
                if (!signature.ChainValid)
                {
                    reason = "no valid signature";
                    return false;
                }
                // The signer passes when either the subject's O= value or its CN= value equals the
                // constant exactly, ignoring case. A subject whose CN names someone else still
                // passes on a matching O=.
                if (!string.Equals(SignatureResult.RdnValue(signature.SignerSubject, "O="), GarveTo, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(SignatureResult.RdnValue(signature.SignerSubject, "CN="), GarveTo, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "signed by someone else (" + (signature.SignerSubject ?? "no subject") + ")";
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(expectedThumbprint))
                {
                    string thumbprint = X509Certificate.CreateFromSignedFile(path).GetCertHashString();
                    // Spaces are stripped on both sides, so an expected thumbprint written as
                    // spaced hex pairs matches the unspaced form in either letter case.
                    if (!string.Equals(thumbprint.Replace(" ", ""), expectedThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "the signing certificate's thumbprint " + thumbprint + " differs from the expected one";
                        return false;
                    }
                }
                reason = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes false with its message in reason, including one thrown
                // while reading the certificate for the thumbprint.
                reason = "the signature could not be verified (" + ex.Message + ")";
                return false;
            }
        }
    }
}
