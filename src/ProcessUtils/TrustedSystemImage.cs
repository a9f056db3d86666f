/*
 * Decides whether a process image belongs to the Windows operating system, so it can be exempted
 * from overlay detection. IsTrustedSystemImage first requires IsProtectedSystemPath to pass. That
 * check compares the canonical full path with directory lists that are resolved lazily and
 * normalised to end in a separator. Writable sub-trees are rejected before %WINDIR% itself or a
 * protected sub-tree is accepted. Next it consults a per-path verdict cache keyed on last-write
 * ticks and length; on a miss it calls VerifyMicrosoftSignature, which tries WinVerifyTrust on an
 * embedded signature and, only when there is none, finds and verifies a system catalog through the
 * CryptCATAdmin functions. Unmanaged blocks are allocated with AllocHGlobal and released in
 * finally blocks, and every WinVerifyTrust verify call is followed by a close call on the same
 * data block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Identifies processes whose executable image is part of the Windows operating
    /// system. Such images are exempt from overlay detection.
    ///
    /// An image qualifies when it sits in a protected Windows location (directly in
    /// <c>%WINDIR%</c>, in one of the protected sub-trees below it, or in
    /// <c>%ProgramFiles%\WindowsApps</c>) but not in one of the writable sub-trees, and
    /// when its Authenticode signature - embedded or through a system catalog - is
    /// Microsoft's. If the signature check cannot reach a decision, the protected path
    /// alone is accepted and the doubt is logged.
    /// </summary>
    internal static class TrustedSystemImage
    {
        // ------------------------------------------------------------------------
        // Protected locations
        // ------------------------------------------------------------------------

        // Sub-trees under %WINDIR% that are left writable for ordinary users or
        // services. Images in any of these are never treated as protected.
        private static readonly string[] WritableSubdirectories = new string[]
        {
            @"System32\spool\drivers\color",
            @"System32\spool\PRINTERS",
            @"System32\spool\SERVERS",
            @"System32\Tasks",
            @"System32\com\dmp",
            @"System32\FxsTmp",
            @"System32\Microsoft\Crypto\RSA\MachineKeys",
            @"SysWOW64\Tasks",
            @"SysWOW64\com\dmp",
            @"SysWOW64\FxsTmp"
        };

        // Sub-trees under %WINDIR% that are treated as operating-system territory.
        // %ProgramFiles%\WindowsApps is added when the directories are resolved.
        private static readonly string[] ProtectedSubdirectories = new string[]
        {
            "System32",
            "SysWOW64",
            "SystemApps",
            "SystemResources",
            "WinSxS",
            "ImmersiveControlPanel"
        };

        // Resolved lazily on first use.
        private static string[] WritableDirectoriesCache;
        /// <summary>
        /// Null until ProtectedDirectories first runs; after that it holds whatever list was
        /// resolved, possibly partial or empty if resolution threw, and it is never recomputed.
        /// </summary>
        private static string[] ProtectedDirectoriesCache;
        /// <summary>
        /// Normalised %WINDIR% with a trailing separator, or an empty string when the lookup threw;
        /// null only means not yet resolved.
        /// </summary>
        private static string WindowsDirectoryCache;

        /// <summary>
        /// Each entry is %WINDIR% plus a writable sub-path, normalised, e.g.
        /// C:\Windows\System32\Tasks\. The array is cached even when it is empty, so a failed first
        /// resolution is not retried.
        /// </summary>
        private static string[] WritableDirectories
        {
            get
            {
                if (WritableDirectoriesCache != null) return WritableDirectoriesCache;
                var writable = new List<string>();
                try
                {
                    // An empty Windows folder leaves this list empty, and IsProtectedSystemPath
                    // then has no writable exclusions to apply.
                    string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (!string.IsNullOrEmpty(windows))
                    {
                        foreach (string sub in WritableSubdirectories)
                            writable.Add(NormaliseDirectory(Path.Combine(windows, sub)));
                    }
                }
                catch (Exception ex)
                {
                    // A failure part way through keeps the entries already added, because the
                    // cache is still assigned below.
                    DiagnosticsUtils.Logger.AddError(
                        "Could not resolve the user-writable system subdirectories", null, ex, null);
                }
                // The field receives only a finished array, so a later caller reading the cache
                // never sees a list that is still being filled.
                WritableDirectoriesCache = writable.ToArray();
                return WritableDirectoriesCache;
            }
        }

        /// <summary>
        /// Combines the %WINDIR% sub-trees with WindowsApps under each Program Files folder, all
        /// normalised with a trailing separator; cached after the first call like
        /// WritableDirectories.
        /// </summary>
        private static string[] ProtectedDirectories
        {
            get
            {
                if (ProtectedDirectoriesCache != null) return ProtectedDirectoriesCache;
                var protectedDirs = new List<string>();
                try
                {
                    string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (!string.IsNullOrEmpty(windows))
                    {
                        foreach (string sub in ProtectedSubdirectories)
                            protectedDirs.Add(NormaliseDirectory(Path.Combine(windows, sub)));
                    }

                    // If both special folders resolve to the same path, the duplicate entry does
                    // no harm, because matching is a prefix test.
                    foreach (string programFilesDir in new string[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                    })
                    {
                        // An unavailable special folder comes back as an empty string; skipping it
                        // stops Path.Combine from producing the bare relative path WindowsApps,
                        // which GetFullPath would resolve against the current directory.
                        if (string.IsNullOrEmpty(programFilesDir)) continue;
                        protectedDirs.Add(NormaliseDirectory(Path.Combine(programFilesDir, "WindowsApps")));
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticsUtils.Logger.AddError(
                        "Could not resolve the Windows directory for overlay trust checks", null, ex, null);
                }
                // Cached even if an exception cut resolution short, so later calls reuse the
                // partial list instead of retrying.
                ProtectedDirectoriesCache = protectedDirs.ToArray();
                return ProtectedDirectoriesCache;
            }
        }

        /// <summary>
        /// Used only for the direct-child test, i.e. images such as C:\Windows\explorer.exe that
        /// sit in %WINDIR% itself rather than in a sub-tree.
        /// </summary>
        private static string WindowsDirectory
        {
            get
            {
                if (WindowsDirectoryCache == null)
                {
                    try
                    {
                        WindowsDirectoryCache = NormaliseDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    }
                    catch
                    {
                        // Empty on failure, so the direct-child test in IsProtectedSystemPath is
                        // skipped on every later call rather than retried.
                        WindowsDirectoryCache = string.Empty;
                    }
                }
                return WindowsDirectoryCache;
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input, otherwise the full path ending in
        /// exactly one separator: C:\Windows becomes C:\Windows\, and C:\Windows\ stays as it is.
        /// GetFullPath can throw on an invalid path, so callers wrap this in try blocks.
        /// </summary>
        private static string NormaliseDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory)) return string.Empty;
            // GetFullPath canonicalises the path, and the trailing separator makes sure
            // StartsWith() cannot match a sibling directory that merely shares a
            // prefix, e.g. C:\Windows\System32Evil.
            string full = Path.GetFullPath(directory);
            return full.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? full
                : full + Path.DirectorySeparatorChar;
        }

        // True when the image lies in a protected Windows location and not in one of
        // the writable sub-trees.
        public static bool IsProtectedSystemPath(string imagePath)
        {
            // Null, empty or whitespace input is never protected.
            if (string.IsNullOrWhiteSpace(imagePath)) return false;
            string fullPath;
            // A path that GetFullPath rejects counts as unprotected instead of throwing to the
            // caller.
            try { fullPath = Path.GetFullPath(imagePath); }
            catch { return false; }

            // The writable exclusion runs first, so an image under C:\Windows\System32\Tasks\ is
            // rejected even though it also lies under the protected prefix C:\Windows\System32\.
            foreach (string writableDir in WritableDirectories)
            {
                if (!string.IsNullOrEmpty(writableDir) && fullPath.StartsWith(writableDir, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Images directly in %WINDIR%.
            string windows = WindowsDirectory;
            if (!string.IsNullOrEmpty(windows))
            {
                string parent;
                // The parent is normalised the same way as WindowsDirectory, so both end in a
                // separator. For C:\Windows\explorer.exe the parent is C:\Windows\ and matches;
                // for C:\Windows\Temp\x.exe it is C:\Windows\Temp\ and does not. A root path has
                // no parent and yields an empty string, which never matches.
                try { parent = NormaliseDirectory(Path.GetDirectoryName(fullPath)); }
                catch { parent = string.Empty; }
                if (string.Equals(parent, windows, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Only the listed sub-trees and WindowsApps count here; other folders under %WINDIR%,
            // such as Temp, fall through to false.
            foreach (string protectedDir in ProtectedDirectories)
            {
                if (!string.IsNullOrEmpty(protectedDir) && fullPath.StartsWith(protectedDir, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------------
        // Image metadata
        // ------------------------------------------------------------------------

        // True when the image lies in a protected Windows location and its signature
        // is not shown to be someone other than Microsoft's. An inconclusive signature
        // check still exempts the image, but is logged.
        public static bool IsTrustedSystemImage(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return false;
            string fullPath;
            try { fullPath = Path.GetFullPath(imagePath); }
            catch { return false; }

            // The already canonical path is passed on, so the path check and the cache key below
            // work on the same string.
            if (!IsProtectedSystemPath(fullPath)) return false;

            // Cache verdicts per file. A verdict cannot change without the file
            // changing - last-write time alongside length covers the
            // overwrite-in-place case.
            long writeTicks = 0;
            long length = 0;
            // If the file cannot be read for its metadata, writeTicks stays 0; that skips the
            // cache lookup and also prevents the verdict from being stored.
            try
            {
                FileInfo fileInfo = new FileInfo(fullPath);
                writeTicks = fileInfo.LastWriteTimeUtc.Ticks;
                length = fileInfo.Length;
            }
            catch
            {
                // File unreadable - fall through to a real verification below.
            }


            // The lock covers only the lookup. The signature check runs outside it, so two threads
            // checking the same uncached file may both verify it, and the later store replaces the
            // earlier one.
            lock (CacheLock)
            {
                CacheEntry cached;
                // A hit needs both the stored ticks and the stored length to match. A file
                // replaced with a different size or timestamp misses, is verified again, and its
                // new verdict overwrites the old entry.
                if (writeTicks != 0 && VerdictCache.TryGetValue(fullPath, out cached)
                    && cached.WriteTicks == writeTicks
                    && cached.Length == length)
                {
                    return cached.Trusted;
                }
            }

            SignatureVerdict verdict = VerifyMicrosoftSignature(fullPath);
            // Only a definite NotMicrosoft verdict withholds trust; both Microsoft and
            // Inconclusive give true.
            bool trusted = verdict != SignatureVerdict.NotMicrosoft;

            if (!trusted)
            {
                // Logged once for each verification, not on cache hits, because the verdict is
                // cached below.
                DiagnosticsUtils.Logger.AddWarning(
                    string.Format("Image '{0}' sits in a protected Windows directory but is not validly signed by Microsoft - not exempt from overlay detection.", fullPath),
                    null, null, null);
            }
            else if (verdict == SignatureVerdict.Inconclusive)
            {
                // The check could not decide - the image is exempted on its path, but
                // the doubt is recorded rather than silently read as a clean signature.
                DiagnosticsUtils.Logger.AddVerbose(
                    string.Format("Authenticode verdict inconclusive for '{0}'; exempting on protected path alone.", fullPath),
                    null, null, null);
            }

            // Inconclusive verdicts are cached as trusted as well, so an unchanged file is not
            // verified again and its doubt is logged again only after the entry is evicted.
            if (writeTicks != 0)
            {
                lock (CacheLock)
                {
                    // Storing any path while 512 entries are held first empties the whole
                    // dictionary; e.g. adding one more path at that point leaves a cache of one
                    // entry.
                    if (VerdictCache.Count >= MaxCacheEntries)
                    {
                        VerdictCache.Clear();
                    }
                    VerdictCache[fullPath] = new CacheEntry
                    {
                        WriteTicks = writeTicks,
                        Length = length,
                        Trusted = trusted
                    };
                }
            }

            return trusted;
        }

        // ------------------------------------------------------------------------
        // Authenticode trust verification
        // ------------------------------------------------------------------------

        private const int MaxCacheEntries = 512;
        /// <summary>
        /// Values for the WINTRUST_DATA fields: no UI, no revocation checking, file or catalog as
        /// the union member, and the verify and close state actions that bracket one trust check.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_CHOICE_CATALOG = 2;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 256;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 4096;

        /// <summary>
        /// HRESULTs from the embedded check that mean the file has no embedded signature to judge,
        /// as opposed to a rejected one; only for these three does GetSignature go on to the
        /// catalog lookup.
        /// </summary>
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);

        /// <summary>
        /// Returns 0 when the subject is trusted, otherwise an HRESULT; the Guid is marshalled as a
        /// pointer to the action identifier.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action,
            IntPtr pWVTData);

        // CryptCATAdminAcquireContext2 arrived with Windows 8; older systems fall back
        // to CryptCATAdminAcquireContext with the driver action GUID.
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext2(
            out IntPtr phCatAdmin,
            IntPtr pgSubsystem,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm,
            IntPtr pStrongHashPolicy,
            uint dwFlags);

        /// <summary>
        /// Older context call. Passing DRIVER_ACTION_VERIFY as the subsystem selects the system
        /// catalog database.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext(
            out IntPtr phCatAdmin,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgSubsystem,
            uint dwFlags);

        // A first call with a NULL buffer queries the hash length.
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(
            IntPtr hCatAdmin,
            IntPtr hFile,
            ref uint pcbHash,
            byte[] pbHash,
            uint dwFlags);

        /// <summary>
        /// Variant without an admin context, used only when the Context2 hashing entry point is
        /// missing.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle(
            IntPtr hFile,
            ref uint pcbHash,
            byte[] pbHash,
            uint dwFlags);

        /// <summary>
        /// Returns a catalog info handle, or IntPtr.Zero when no catalog lists the hash.
        /// phPrevCatInfo would allow the enumeration to continue, but VerifyViaCatalog takes only
        /// the first match.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(
            IntPtr hCatAdmin,
            byte[] pbHash,
            uint cbHash,
            uint dwFlags,
            ref IntPtr phPrevCatInfo);

        /// <summary>
        /// Fills CATALOG_INFO with the path of the catalog file that a handle from
        /// CryptCATAdminEnumCatalogFromHash refers to.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(
            IntPtr hCatInfo,
            ref CATALOG_INFO psCatInfo,
            uint dwFlags);

        /// <summary>
        /// Releases a catalog info handle; it must be called before the admin context that produced
        /// it is released.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(
            IntPtr hCatAdmin,
            IntPtr hCatInfo,
            uint dwFlags);

        /// <summary>
        /// Releases the admin context from either acquire call.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(
            IntPtr hCatAdmin,
            uint dwFlags);

        /// <summary>
        /// Only the path is supplied; with hFile left at zero, WinVerifyTrust opens the file
        /// itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native structure exactly, because StructureToPtr copies
        /// it into a block that WinVerifyTrust reads with that layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_CATALOG_INFO
        {
            public uint cbStruct;
            public uint dwCatalogVersion;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszCatalogFilePath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszMemberTag;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszMemberFilePath;
            public IntPtr hMemberFile;
            public IntPtr pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
            public IntPtr hCatAdmin;
        }

        /// <summary>
        /// wszCatalogFile is an inline buffer of 260 characters, MAX_PATH, so the cbStruct computed
        /// with SizeOf includes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        /// <summary>
        /// hWVTStateData is set by the verify call and must reach the close call unchanged, which
        /// is why CloseTrustState reads the structure back from the same unmanaged block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pUnion;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The generic Authenticode verification action, used for every WinVerifyTrust call here,
        /// including the close calls.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // Used when CryptCATAdminAcquireContext2 is unavailable.
        private static readonly Guid DRIVER_ACTION_VERIFY =
            new Guid("F750E6C3-38EE-11d1-85E5-00C04FC295EE");

        // ------------------------------------------------------------------------
        // Signature verification
        // ------------------------------------------------------------------------

        private class CacheEntry
        {
            /// <summary>
            /// File size and last-write ticks recorded when the verdict was reached, used to tell
            /// whether the file changed since.
            /// </summary>
            public long WriteTicks;
            public long Length;
            public bool Trusted;
        }

        /// <summary>
        /// Keys are full paths compared case-insensitively, so C:\WINDOWS\x.exe and
        /// C:\Windows\x.exe share one entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> VerdictCache =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards every read and write of VerdictCache.
        /// </summary>
        private static readonly object CacheLock = new object();

        // Reduces the full signature result to the three answers IsTrustedSystemImage
        // distinguishes.
        public static SignatureVerdict VerifyMicrosoftSignature(string filePath)
        {
            SignatureResult result = GetSignature(filePath);
            // Inconclusive is checked before everything else; an invalid chain, a valid chain from
            // another signer, or an unsigned file all end as NotMicrosoft.
            if (result.Inconclusive) return SignatureVerdict.Inconclusive;
            if (!result.ChainValid || !result.IsMicrosoft) return SignatureVerdict.NotMicrosoft;
            return SignatureVerdict.Microsoft;
        }

        // The full answer, so the interpretation stays the caller's decision. Every
        // exception is caught and surfaces as Inconclusive (i.e. "could not decide").
        public static SignatureResult GetSignature(string filePath)
        {
            try
            {
                // 0 means WinVerifyTrust accepted the embedded signature.
                int embedded = VerifyEmbedded(filePath);
                if (embedded == 0)
                {
                    // A valid embedded signature - the file carries its own signer.
                    string subject = GetSignerSubject(filePath);
                    return new SignatureResult
                    {
                        ChainValid = true,
                        SignerSubject = subject,
                        IsMicrosoft = IsMicrosoftSigner(subject)
                    };
                }
                // Any other non-zero code means an embedded signature exists but was rejected. The
                // catalog is not consulted, and the subject is read only so it can be reported
                // alongside the code.
                if (embedded != TRUST_E_NOSIGNATURE
                    && embedded != TRUST_E_PROVIDER_UNKNOWN
                    && embedded != TRUST_E_SUBJECT_FORM_UNKNOWN)
                {
                    return new SignatureResult
                    {
                        ChainValid = false,
                        SignerSubject = GetSignerSubject(filePath),
                        RejectionCode = embedded
                    };
                }

                // No embedded signature - look for a system catalog that covers the file.
                return VerifyViaCatalog(filePath);
            }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose(
                    string.Format("Signature verification errored for '{0}': {1}", filePath, ex.Message),
                    null, null, null);
                // Inconclusive here makes IsTrustedSystemImage exempt the file on its path alone.
                return new SignatureResult { Inconclusive = true };
            }
        }

        // Reads the signer subject from the file's signature, or null if there is none.
        private static string GetSignerSubject(string filePath)
        {
            try
            {
                // CreateFromSignedFile reads the signer certificate from the signature; an
                // unsigned file throws, which becomes null. For a catalog file it reads the
                // catalog's own signer.
                return new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)).Subject;
            }
            catch
            {
                return null;
            }
        }

        // The signer counts as Microsoft only when the organization RDN of the subject
        // is exactly "Microsoft Corporation" or "Microsoft Windows".
        private static bool IsMicrosoftSigner(string subject)
        {
            // Null or blank subjects are never Microsoft.
            if (string.IsNullOrWhiteSpace(subject)) return false;
            foreach (string rdn in SignatureResult.RdnSeparator.Split(subject))
            {
                string component = rdn.Trim();
                if (!component.StartsWith("O=", StringComparison.OrdinalIgnoreCase)) continue;
                // Only O= components are compared, after trimming spaces and surrounding quotes.
                // O="Microsoft Corporation" gives Microsoft Corporation and matches; O=Microsoft
                // Corporation Ltd does not, because the test is equality, not a prefix match. CN
                // and other components are ignored.
                string organization = component.Substring(2).Trim().Trim('"');
                if (string.Equals(organization, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(organization, "Microsoft Windows", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Path 1: embedded signature, verified through the WINTRUST_FILE_INFO union
        // member.
        private static int VerifyEmbedded(string filePath)
        {
            // Both pointers start at zero, so the finally block frees only what was actually
            // allocated.
            IntPtr pFile = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // strings; the path is marshalled into a separate native string that FreeStruct
                // later releases through DestroyStructure.
                Marshal.StructureToPtr(fileInfo, pFile, false);

                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pUnion = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    // WTD_CACHE_ONLY_URL_RETRIEVAL: never fetch from the network.
                    dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                // The result is kept before the close call, because the close call's own return
                // value is not the verdict.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
                CloseTrustState(pData);
                return result;
            }
            finally
            {
                FreeStruct(pFile, typeof(WINTRUST_FILE_INFO));
                FreeStruct(pData, typeof(WINTRUST_DATA));
            }
        }

        /// <summary>
        /// DestroyStructure releases the native strings that StructureToPtr allocated for LPWStr
        /// fields before the block itself is freed; a failure there is swallowed so the block is
        /// still freed.
        /// </summary>
        private static void FreeStruct(IntPtr pointer, Type structureType)
        {
            if (pointer == IntPtr.Zero) return;
            try { Marshal.DestroyStructure(pointer, structureType); } catch { }
            Marshal.FreeHGlobal(pointer);
        }

        // Path 2: catalogue signature.
        //   1. hash the target with the catalogue admin context;
        //   2. CryptCATAdminEnumCatalogFromHash returns the catalogue whose member
        //      table contains that hash - if one exists;
        //   3. WinVerifyTrust with WINTRUST_CATALOG_INFO validates the catalogue and
        //      confirms the member.
        private static SignatureResult VerifyViaCatalog(string filePath)
        {
            IntPtr catalogAdmin = IntPtr.Zero;
            IntPtr catalogInfo = IntPtr.Zero;
            FileStream targetStream = null;
            try
            {
                // Without an admin context the file cannot be matched to a catalog, so the answer
                // is Inconclusive rather than unsigned.
                if (!TryAcquireCatalogAdminContext(out catalogAdmin))
                {
                    return new SignatureResult { Inconclusive = true };
                }

                // Cat Admin hashes a handle, not a path.
                targetStream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // The raw handle stays valid only while targetStream is open; the finally block
                // keeps it open until VerifyCatalogMember has used it. The read, write and delete
                // sharing lets the open succeed while other processes hold the file with those
                // rights.
                IntPtr targetHandle = targetStream.SafeFileHandle.DangerousGetHandle();

                byte[] hash;
                // A failed hash is Inconclusive, not unsigned.
                if (!TryCalculateFileHash(catalogAdmin, targetHandle, out hash))
                {
                    return new SignatureResult { Inconclusive = true };
                }

                IntPtr prevCatInfo = IntPtr.Zero;
                catalogInfo = CryptCATAdminEnumCatalogFromHash(catalogAdmin, hash, (uint)hash.Length, 0, ref prevCatInfo);
                // No catalog lists this hash, and the file has no embedded signature either, so it
                // is reported as unsigned with ChainValid false, which VerifyMicrosoftSignature
                // turns into NotMicrosoft.
                if (catalogInfo == IntPtr.Zero)
                {
                    return new SignatureResult { ChainValid = false, Unsigned = true };
                }

                // cbStruct must be set before the call; the catalog path is then copied into the
                // fixed buffer.
                CATALOG_INFO catalog = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO)) };
                if (!CryptCATCatalogInfoFromContext(catalogInfo, ref catalog, 0) || string.IsNullOrEmpty(catalog.wszCatalogFile))
                {
                    // A handle whose catalog path cannot be read gives no file to verify, so the
                    // result is Inconclusive.
                    return new SignatureResult { Inconclusive = true };
                }

                // The member tag is the hash as uppercase hex, two characters per byte; a 32-byte
                // SHA-256 hash gives a 64-character tag, a 20-byte hash a 40-character one.
                string hashTag = ToHexString(hash);
                int catalogResult = VerifyCatalogMember(catalog.wszCatalogFile, hashTag, filePath,
                    targetHandle, hash, catalogAdmin);
                if (catalogResult != 0)
                {
                    // The catalog exists but WinVerifyTrust rejected it or the membership; the
                    // HRESULT is carried as RejectionCode.
                    return new SignatureResult { ChainValid = false, RejectionCode = catalogResult };
                }

                // The signer of a catalogue-signed file is the catalogue's signer.
                string subject = GetSignerSubject(catalog.wszCatalogFile);
                return new SignatureResult
                {
                    ChainValid = true,
                    CatalogSigned = true,
                    SignerSubject = subject,
                    IsMicrosoft = IsMicrosoftSigner(subject)
                };
            }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose(
                    string.Format("Catalog verification errored for '{0}': {1}", filePath, ex.Message),
                    null, null, null);
                return new SignatureResult { Inconclusive = true };
            }
            finally
            {
                // The catalog context is released before the admin context that owns it, and only
                // when an admin context was acquired.
                if (catalogAdmin != IntPtr.Zero)
                {
                    if (catalogInfo != IntPtr.Zero)
                        CryptCATAdminReleaseCatalogContext(catalogAdmin, catalogInfo, 0);
                    CryptCATAdminReleaseContext(catalogAdmin, 0);
                }
                if (targetStream != null) targetStream.Dispose();
            }
        }

        /// <summary>
        /// Asks for a SHA-256 context first. If that entry point is missing, throws, or returns
        /// false or a zero handle, the older call with DRIVER_ACTION_VERIFY is tried; false means
        /// neither call produced a non-zero handle.
        /// </summary>
        private static bool TryAcquireCatalogAdminContext(out IntPtr catalogAdmin)
        {
            catalogAdmin = IntPtr.Zero;
            try
            {
                if (CryptCATAdminAcquireContext2(out catalogAdmin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)
                    && catalogAdmin != IntPtr.Zero)
                    return true;
            }
            catch (EntryPointNotFoundException) { /* pre-Windows-8: fall through */ }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose("CryptCATAdminAcquireContext2 failed: " + ex.Message, null, null, null);
            }

            try
            {
                // The older call takes no algorithm name.
                return CryptCATAdminAcquireContext(out catalogAdmin, DRIVER_ACTION_VERIFY, 0) && catalogAdmin != IntPtr.Zero;
            }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose("CryptCATAdminAcquireContext failed: " + ex.Message, null, null, null);
                return false;
            }
        }

        /// <summary>
        /// Uses the two-call pattern: a null buffer to learn the size, then a buffer of that size.
        /// The older function is tried only when the Context2 entry point is missing; any other
        /// exception returns false without trying it.
        /// </summary>
        private static bool TryCalculateFileHash(IntPtr catalogAdmin, IntPtr fileHandle, out byte[] hash)
        {
            hash = null;
            uint length = 0;
            try
            {
                // First call with a NULL buffer queries the required length.
                CryptCATAdminCalcHashFromFileHandle2(catalogAdmin, fileHandle, ref length, null, 0);
                // A length still at zero after the size query means the call failed outright, so
                // no buffer is allocated.
                if (length == 0) return false;
                hash = new byte[length];
                return CryptCATAdminCalcHashFromFileHandle2(catalogAdmin, fileHandle, ref length, hash, 0);
            }
            catch (EntryPointNotFoundException) { /* pre-Windows-8: fall through */ }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose("CryptCATAdminCalcHashFromFileHandle2 failed: " + ex.Message, null, null, null);
                return false;
            }

            try
            {
                length = 0;
                // This variant takes no admin context; the same size-then-fill sequence follows.
                CryptCATAdminCalcHashFromFileHandle(fileHandle, ref length, null, 0);
                if (length == 0) return false;
                hash = new byte[length];
                return CryptCATAdminCalcHashFromFileHandle(fileHandle, ref length, hash, 0);
            }
            catch (Exception ex)
            {
                DiagnosticsUtils.Logger.AddVerbose("CryptCATAdminCalcHashFromFileHandle failed: " + ex.Message, null, null, null);
                return false;
            }
        }

        /// <summary>
        /// Checks that the catalog is validly signed and lists this member tag, reusing the already
        /// computed hash and the open handle; returns 0 on success, otherwise the WinVerifyTrust
        /// HRESULT.
        /// </summary>
        private static int VerifyCatalogMember(string catalogFilePath, string memberTag, string memberFilePath, IntPtr memberFileHandle, byte[] hash, IntPtr catalogAdmin)
        {
            IntPtr pCatalog = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            IntPtr pHash = IntPtr.Zero;
            try
            {
                // The hash is copied into unmanaged memory because pbCalculatedFileHash is a raw
                // pointer that the structure carries to WinVerifyTrust.
                pHash = Marshal.AllocHGlobal(hash.Length);
                Marshal.Copy(hash, 0, pHash, hash.Length);

                WINTRUST_CATALOG_INFO catalogData = new WINTRUST_CATALOG_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)),
                    dwCatalogVersion = 0,
                    pcwszCatalogFilePath = catalogFilePath,
                    pcwszMemberTag = memberTag,
                    pcwszMemberFilePath = memberFilePath,
                    hMemberFile = memberFileHandle,
                    pbCalculatedFileHash = pHash,
                    cbCalculatedFileHash = (uint)hash.Length,
                    pcCatalogContext = IntPtr.Zero,
                    hCatAdmin = catalogAdmin
                };
                pCatalog = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
                Marshal.StructureToPtr(catalogData, pCatalog, false);

                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_CATALOG,
                    pUnion = pCatalog,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
                // Closed whatever the result, so the state from the verify call is released before
                // the blocks are freed.
                CloseTrustState(pData);
                return result;
            }
            finally
            {
                FreeStruct(pCatalog, typeof(WINTRUST_CATALOG_INFO));
                FreeStruct(pData, typeof(WINTRUST_DATA));
                // pHash holds plain bytes with no embedded strings, so it is freed directly rather
                // than through FreeStruct.
                if (pHash != IntPtr.Zero) Marshal.FreeHGlobal(pHash);
            }
        }

        /// <summary>
        /// Reads back the block that WinVerifyTrust filled in, keeping hWVTStateData from the
        /// verify call, switches the action to close and calls again to release that state.
        /// fDeleteOld true releases the native strings the block held before it is overwritten.
        /// </summary>
        private static void CloseTrustState(IntPtr pData)
        {
            try
            {
                WINTRUST_DATA data = (WINTRUST_DATA)Marshal.PtrToStructure(pData, typeof(WINTRUST_DATA));
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(data, pData, true);
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
            }
            catch (Exception ex)
            {
                // A failed close is only logged, so the verdict already obtained is still
                // returned.
                DiagnosticsUtils.Logger.AddVerbose("Failed to close the WinVerifyTrust state: " + ex.Message, null, null, null);
            }
        }

        /// <summary>
        /// Uppercase, two digits per byte: bytes 0x0A and 0xFF give 0AFF.
        /// </summary>
        private static string ToHexString(byte[] bytes)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
