using System;
using System.Text.RegularExpressions;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// The Authenticode answer for one file, as TrustedSystemImage.GetSignature reads it.
    /// </summary>
    internal class SignatureResult
    {
        public bool ChainValid;
        public bool Inconclusive;
        public bool Unsigned;
        public bool IsMicrosoft;
        public bool CatalogSigned;
        public string SignerSubject;
        public int RejectionCode;

        /// <summary>The signer: the subject's CN= value, else its O= value; null without a subject.</summary>
        public string SignerName
        {
            get { return RdnValue(SignerSubject, "CN=") ?? RdnValue(SignerSubject, "O="); }
        }

        /// <summary>The commas between the relative distinguished names of a subject; a quoted value keeps its own.</summary>
        internal static readonly Regex RdnSeparator = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

        /// <summary>The value of one relative distinguished name (e.g. "O=") of a subject, or null.</summary>
        internal static string RdnValue(string subject, string prefix)
        {
            if (string.IsNullOrWhiteSpace(subject)) return null;
            foreach (string rdn in RdnSeparator.Split(subject))
            {
                string component = rdn.Trim();
                if (component.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return component.Substring(prefix.Length).Trim().Trim('"');
            }
            return null;
        }
    }
}
