using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Trust class of a process, derived from the signature and location of
    /// its image file.
    /// </summary>
    internal enum ProcessTrustClass
    {
        /// <summary>Validly signed by Microsoft.</summary>
        MicrosoftSystem = 0,

        /// <summary>Validly signed, located in a protected install root.</summary>
        TrustedPublisherInstalled = 1,

        /// <summary>Validly signed, located in a user-writable location.</summary>
        TrustedPublisherInUserLocation = 2,

        /// <summary>Not validly signed, located in a user-writable location.</summary>
        UnsignedInUserWritableLocation = 3,

        /// <summary>Not validly signed, located in a protected install root.</summary>
        UnsignedInInstalledLocation = 4,

        /// <summary>Could not be determined (no image path, unresolvable path,
        /// inconclusive signature check).</summary>
        Unidentifiable = 5,
    }

    internal class ProcessClassification
    {
        public string ImagePath;
        public string SignerName;
        public bool SignatureValid;
        public bool Unsigned;
        public bool InUserWritableLocation;
        public ProcessTrustClass TrustClass;

        public bool IsTrusted
        {
            get
            {
                return this.TrustClass == ProcessTrustClass.MicrosoftSystem
                    || this.TrustClass == ProcessTrustClass.TrustedPublisherInstalled;
            }
        }

        public string Describe()
        {
            return string.Format("{0}; signer={1}; location={2}",
                this.TrustClass,
                string.IsNullOrEmpty(this.SignerName) ? "<none>" : this.SignerName,
                this.InUserWritableLocation ? "user-writable" : "installed");
        }
    }

    /// <summary>
    /// Classifies a process by its image's signature and location.
    ///
    /// Cache key is (FilePath, FileSize, LastWriteTimeUtc); a replaced file
    /// forces a fresh verification because its key differs from any prior
    /// entry.
    /// </summary>
    internal static class ProcessClassifier
    {
        // Bounded; when full we drop the whole cache to keep memory stable across
        // long sessions.
        private const int MaxCacheEntries = 512;

        private class CacheEntry
        {
            public long WriteTicks;
            public long Length;
            public ProcessClassification Classification;
        }

        private static readonly Dictionary<string, CacheEntry> Cache =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object CacheLock = new object();

        private static string[] installedRootsCache;

        /// <summary>
        /// Directory roots considered the protected install location, as opposed to
        /// user-writable space: Program Files, Program Files (x86) and Windows.
        /// </summary>
        private static string[] InstalledRoots
        {
            get
            {
                if (installedRootsCache != null)
                {
                    return installedRootsCache;
                }

                List<string> candidates = new List<string>();
                AddRoot(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                AddRoot(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                AddRoot(candidates, Environment.GetFolderPath(Environment.SpecialFolder.Windows));

                installedRootsCache = candidates.ToArray();
                return installedRootsCache;
            }
        }

        private static void AddRoot(List<string> roots, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                string full = Path.GetFullPath(path);
                if (!full.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    full = full + Path.DirectorySeparatorChar;
                }
                roots.Add(full);
            }
            catch
            {
                // Skip roots that cannot be resolved on this machine.
            }
        }

        /// <summary>
        /// True unless the image lies under one of the installed roots. A missing
        /// or unresolvable path counts as user-writable.
        /// </summary>
        public static bool IsUserWritableLocation(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return true;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(imagePath);
            }
            catch
            {
                return true;
            }

            foreach (string root in InstalledRoots)
            {
                if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        public static ProcessClassification Classify(Process process)
        {
            return ClassifyImage(ProcessImagePath.GetSafe(process));
        }

        /// <summary>
        /// Image-path entry point. Returns the trust class for the supplied image
        /// path, using the cache when the file has not changed since the last
        /// verification.
        /// </summary>
        public static ProcessClassification ClassifyImage(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return new ProcessClassification { ImagePath = null, TrustClass = ProcessTrustClass.Unidentifiable };
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(imagePath);
            }
            catch
            {
                return new ProcessClassification { ImagePath = imagePath, TrustClass = ProcessTrustClass.Unidentifiable };
            }

            // Stat the file first; if we cannot read its size/mtime we skip the
            // cache and go straight to the verifiers.
            long writeTicks = 0;
            long length = 0;
            try
            {
                FileInfo info = new FileInfo(fullPath);
                writeTicks = info.LastWriteTimeUtc.Ticks;
                length = info.Length;
            }
            catch
            {
                // Stat failed; leave ticks at 0 so we always re-classify.
            }

            if (writeTicks != 0)
            {
                lock (CacheLock)
                {
                    CacheEntry entry;
                    if (Cache.TryGetValue(fullPath, out entry)
                        && entry.WriteTicks == writeTicks
                        && entry.Length == length)
                    {
                        return entry.Classification;
                    }
                }
            }

            ProcessClassification fresh = Build(fullPath);

            if (writeTicks != 0)
            {
                lock (CacheLock)
                {
                    if (Cache.Count >= MaxCacheEntries)
                    {
                        Cache.Clear();
                    }
                    Cache[fullPath] = new CacheEntry
                    {
                        WriteTicks = writeTicks,
                        Length = length,
                        Classification = fresh
                    };
                }
            }

            return fresh;
        }

        private static ProcessClassification Build(string fullPath)
        {
            SignatureResult signature = TrustedSystemImage.GetSignature(fullPath);
            bool inUserWritable = IsUserWritableLocation(fullPath);

            ProcessClassification result = new ProcessClassification
            {
                ImagePath = fullPath,
                SignerName = signature.SignerName,
                SignatureValid = signature.ChainValid,
                Unsigned = signature.Unsigned,
                InUserWritableLocation = inUserWritable
            };

            // Inconclusive verifier outcome: do not classify.
            if (signature.Inconclusive)
            {
                result.TrustClass = ProcessTrustClass.Unidentifiable;
                return result;
            }

            if (signature.ChainValid && signature.IsMicrosoft)
            {
                result.TrustClass = ProcessTrustClass.MicrosoftSystem;
                return result;
            }

            if (signature.ChainValid)
            {
                result.TrustClass = inUserWritable
                    ? ProcessTrustClass.TrustedPublisherInUserLocation
                    : ProcessTrustClass.TrustedPublisherInstalled;
                return result;
            }

            result.TrustClass = inUserWritable
                ? ProcessTrustClass.UnsignedInUserWritableLocation
                : ProcessTrustClass.UnsignedInInstalledLocation;
            return result;
        }
    }
}
