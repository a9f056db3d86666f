using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Decides whether an image named like one of the readiness-check
    /// executables may be treated as the genuine one.
    ///
    /// A name claims the exemption only when, beyond the name matching:
    ///   - bootstrapper: the image lives in an HPBootstrap folder directly
    ///     under %ProgramW6432%, %ProgramFiles% or %ProgramFiles(x86)%, and
    ///   - check: the image lives in a run folder under the NortaRa folder
    ///     in %LOCALAPPDATA%, and
    ///   - both: the image file is validly signed by GarveTo according to
    ///     ExeIntegrityVerifier.IsSignedByGarveTo, verdicts cached per file,
    ///     keyed (path, length, ticks).
    /// A not-exempt verdict is logged once per file state.
    /// </summary>
    internal static class NortaRaImageIdentity
    {
        private const string BootstrapperFolder = "HPBootstrap";
        private const string CheckerRootFolder = "NortaRa";

        private static readonly object cacheLock = new object();
        private static readonly Dictionary<string, bool> verdictCache =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entry point for a name-matched image. `processNameLower` is the
        /// lowercase exe base name supplied by the caller.
        /// </summary>
        public static bool IsTrustedNortaRaImage(string imagePath, string processNameLower, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(imagePath)) { reason = "image path unreadable"; return false; }

            bool isBootstrapper = processNameLower == NortaRaActivity.BootstrapProcessName;
            bool isChecker = processNameLower == NortaRaActivity.CheckerProcessName;
            if (!isBootstrapper && !isChecker) { reason = "not a readiness-check process name"; return false; }

            string fullPath;
            try { fullPath = Path.GetFullPath(imagePath); }
            catch (Exception ex) { reason = "image path not resolvable: " + ex.Message; return false; }

            bool locationOk = isBootstrapper
                ? IsInstalledBootstrapperPath(fullPath)
                : IsStagedCheckerPath(fullPath);
            if (!locationOk)
            {
                reason = "running from '" + fullPath + "', not where " + processNameLower + " is installed";
                return false;
            }

            if (!IsSignedByGarveToCached(fullPath))
            {
                reason = "image at '" + fullPath + "' is not validly signed by GarveTo";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Image-path-only entry, for cheap gates without a name string in
        /// hand. Returns false unless the file name matches one of the two
        /// payload names.
        /// </summary>
        public static bool IsTrustedNortaRaImage(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) { return false; }
            string baseName;
            try { baseName = Path.GetFileNameWithoutExtension(imagePath); }
            catch { return false; }
            string ignored;
            return IsTrustedNortaRaImage(imagePath, (baseName ?? "").ToLowerInvariant(), out ignored);
        }

        private static bool IsInstalledBootstrapperPath(string fullPath)
        {
            string dir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(dir)
                || !string.Equals(Path.GetFileName(dir), BootstrapperFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string parent = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(parent)) { return false; }
            return new[]
                {
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                }
                .Any(root => !string.IsNullOrEmpty(root) && ProcessImagePath.SamePath(root, parent));
        }

        private static bool IsStagedCheckerPath(string fullPath)
        {
            string runDir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(runDir) || !IsRunFolderName(Path.GetFileName(runDir)))
            {
                return false;
            }
            string rootDir = Path.GetDirectoryName(runDir);
            if (string.IsNullOrEmpty(rootDir)
                || !string.Equals(Path.GetFileName(rootDir), CheckerRootFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return !string.IsNullOrEmpty(localAppData) && ProcessImagePath.SamePath(localAppData, Path.GetDirectoryName(rootDir));
        }

        /// <summary>
        /// A run folder name: 32 hexadecimal characters.
        /// </summary>
        private static bool IsRunFolderName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.Length == 32
                && name.All(Uri.IsHexDigit);
        }

        private static bool IsSignedByGarveToCached(string fullPath)
        {
            FileInfo info;
            string key;
            try
            {
                info = new FileInfo(fullPath);
                if (!info.Exists) { return false; }
                key = fullPath + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            }
            catch
            {
                return false;
            }

            lock (cacheLock)
            {
                bool cached;
                if (verdictCache.TryGetValue(key, out cached)) { return cached; }
            }

            // Outside the lock: the signature check would otherwise block
            // every concurrent caller. A race only duplicates the check.
            string reason;
            bool verdict = ExeIntegrityVerifier.IsSignedByGarveTo(fullPath, out reason);

            if (!verdict)
            {
                Logger.AddInformation("NortaRa: '" + fullPath + "' is not exempt from process enforcement: "
                    + (reason ?? "signature check failed"));
            }

            lock (cacheLock)
            {
                verdictCache[key] = verdict;
            }
            return verdict;
        }
    }
}
