/*
 * Decides which capability groups an executable reaches by reading its import list through
 * PeImportReader and keeping the result in a per-path cache. Inspect validates the path, compares
 * the file's last write time and length with any cached entry, and calls Build on a miss. Build
 * reads version strings first, then buckets each imported symbol by exact function name or
 * case-insensitive module name, and one symbol can land in several groups. The cache is shared
 * across threads under CacheLock, which is released during Build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    // Classifies the capabilities an executable declares, from its static PE import table.
    // The image is only read, never loaded and never executed. Results are cached per path
    // and rebuilt when the file's write time or length changes.

    internal static class ImageCapabilityInspector
    {
        // Capability groups the result is bucketed into.
        internal const String CapabilityScreenCapture = "screen-capture";
        /// <summary>
        /// These strings become the keys of ImageCapabilities.Groups, so callers test Has against
        /// these constants.
        /// </summary>
        internal const String CapabilityInputInjection = "input-injection";
        internal const String CapabilityDisplayControl = "display-control";
        internal const String CapabilityDesktopAttach = "desktop-attach";

        // Bound on the cache. Cleared whole when reached - every entry is rebuildable from
        // the image, so nothing is lost but one re-read.
        private const Int32 MaxCacheEntries = 512;

        /// <summary>
        /// The stamp is recorded from FileInfo before Build runs. A hit requires both the write
        /// time and the length to match exactly.
        /// </summary>
        private class CacheEntry
        {
            public Int64 WriteTicks;
            public Int64 Length;
            public ImageCapabilities Capabilities;
        }

        private static readonly String[] InputInjectionImports = new String[]
        {
            "SendInput", "keybd_event", "mouse_event", "SetCursorPos", "BlockInput",
        };

        // GDI capture.
        private static readonly String[] ScreenCaptureImports = new String[]
        {
            "BitBlt", "StretchBlt", "CreateCompatibleBitmap", "PrintWindow", "GetWindowDC",
        };

        private static readonly String[] ScreenCaptureModules = new String[0];

        private static readonly String[] DesktopAttachImports = new String[]
        {
            "OpenInputDesktop", "SetThreadDesktop", "SwitchDesktop", "OpenDesktopW", "OpenDesktopA",
        };

        private static readonly String[] DisplayControlImports = new String[]
        {
            "ChangeDisplaySettingsExW", "ChangeDisplaySettingsExA",
            "EnumDisplayDevicesW", "EnumDisplayDevicesA",
        };

        /// <summary>
        /// Modules are matched by name alone, so any symbol from these DLLs counts as display
        /// control. This includes ordinal imports that carry no function name.
        /// </summary>
        private static readonly String[] DisplayControlModules = new String[] { "setupapi.dll", "cfgmgr32.dll" };

        /// <summary>
        /// Keyed by the path string as given, ignoring case. Two spellings of the same file, such
        /// as a relative path and a full path, become separate entries.
        /// </summary>
        private static readonly Dictionary<String, CacheEntry> Cache =
            new Dictionary<String, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Object CacheLock = new Object();

        // Never throws. A path that cannot be read, or a malformed image, yields a result
        // flagged as NOT inspected, so a caller can tell "inspected, no capability imported"
        // from "ignored, nothing read".
        internal static ImageCapabilities Inspect(String imagePath)
        {
            String key = imagePath;
            // Null, empty or whitespace-only paths return before touching the file system, and
            // that result is not cached.
            if (String.IsNullOrWhiteSpace(key)) return ImageCapabilities.NotInspected("no image path");

            try
            {
                FileInfo info = new FileInfo(key);
                if (!info.Exists) return ImageCapabilities.NotInspected("image not found on disk");

                // The stamp is taken before Build. If the file changes during the read, the next
                // call sees a different stamp and rebuilds.
                Int64 writeTicks = info.LastWriteTimeUtc.Ticks;
                Int64 length = info.Length;

                lock (CacheLock)
                {
                    CacheEntry hit;
                    // A hit returns the same ImageCapabilities instance every time, so anything a
                    // caller changes on it shows up in later hits.
                    if (Cache.TryGetValue(key, out hit) && hit.WriteTicks == writeTicks && hit.Length == length)
                        return hit.Capabilities;
                }

                // Built outside the lock so a slow read does not block other callers. Two callers
                // may therefore build the same path at once, and the later write wins.
                ImageCapabilities built = Build(key);

                lock (CacheLock)
                {
                    // The whole cache is cleared at 512 entries. For example, with 512 entries
                    // cached, the next new path empties the cache and leaves only itself.
                    if (Cache.Count >= MaxCacheEntries) Cache.Clear();
                    Cache[key] = new CacheEntry { WriteTicks = writeTicks, Length = length, Capabilities = built };
                }
                return built;
            }
            catch (Exception ex)
            {
                Logger.AddVerbose("Could not inspect image capabilities for " + key + ": " + ex.Message);
                // Failures are not cached, so the next call for the same path tries again.
                return ImageCapabilities.NotInspected("inspection threw");
            }
        }

        private static ImageCapabilities Build(String imagePath)
        {
            ImageCapabilities result = new ImageCapabilities();
            result.ImagePath = imagePath;

            // Read before the import table, so an image whose imports cannot be parsed still keeps
            // its product and description strings.
            ReadVersionResource(imagePath, result);

            String unreadableReason;
            Boolean isManaged;
            Boolean truncated;
            List<ImportedSymbol> symbols = PeImportReader.ReadImports(imagePath, out unreadableReason, out isManaged, out truncated);
            // A null list means unreadable, and the reader's reason is passed through unchanged.
            if (symbols == null)
            {
                result.Inspected = false;
                result.NotInspectedReason = unreadableReason;
                return result;
            }

            result.IsManagedAssembly = isManaged;
            result.Inspected = true;

            // For example, an ordinal import from cfgmgr32.dll has no function name. It lands only
            // in display-control, and its example is the module name alone.
            foreach (ImportedSymbol symbol in symbols)
            {
                if (MatchesModule(symbol.ModuleName, ScreenCaptureModules)
                    || MatchesFunction(symbol.FunctionName, ScreenCaptureImports))
                {
                    result.Add(CapabilityScreenCapture, symbol.Describe());
                }
                if (MatchesFunction(symbol.FunctionName, InputInjectionImports))
                {
                    result.Add(CapabilityInputInjection, symbol.Describe());
                }
                if (MatchesModule(symbol.ModuleName, DisplayControlModules)
                    || MatchesFunction(symbol.FunctionName, DisplayControlImports))
                {
                    result.Add(CapabilityDisplayControl, symbol.Describe());
                }
                if (MatchesFunction(symbol.FunctionName, DesktopAttachImports))
                {
                    result.Add(CapabilityDesktopAttach, symbol.Describe());
                }
            }

            // A managed image with no matching group is marked not inspected. If its table does
            // match something, Inspected stays true.
            if (isManaged && result.Groups.Count == 0)
            {
                result.Inspected = false;
                result.NotInspectedReason = "managed assembly - imports resolved by the CLR, import table not indicative";
            }

            return result;
        }

        private static void ReadVersionResource(String imagePath, ImageCapabilities capabilities)
        {
            try
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(imagePath);
                // Any failure here leaves ProductName, CompanyName and FileDescription null
                // without affecting the import read.
                if (version == null) return;
                capabilities.ProductName = Trim(version.ProductName);
                capabilities.CompanyName = Trim(version.CompanyName);
                capabilities.FileDescription = Trim(version.FileDescription);
            }
            catch (Exception) { }
        }

        private static String Trim(String value)
        {
            if (String.IsNullOrWhiteSpace(value)) return null;

            StringBuilder builder = new StringBuilder();
            foreach (Char c in value)
            {
                if (Char.IsControl(c) || IsConfusable(c)) continue;
                builder.Append(c);
                if (builder.Length >= 80) break;
            }

            String trimmed = builder.ToString().Trim();
            // Input that is only control or confusable characters ends up null rather than empty.
            return trimmed.Length == 0 ? null : trimmed;
        }

        // Zero-width and direction-override characters that can make a version resource
        // read misleadingly.
        private static Boolean IsConfusable(Char c)
        {
            Int32 code = c;
            return (code >= 0x200B && code <= 0x200F)
                || (code >= 0x2028 && code <= 0x202E)
                || (code >= 0x2060 && code <= 0x2064)
                || (code >= 0x2066 && code <= 0x2069)
                || code == 0xFEFF;
        }

        private static Boolean MatchesFunction(String functionName, String[] candidates)
        {
            if (String.IsNullOrEmpty(functionName)) return false;
            foreach (String candidate in candidates)
            {
                // Matching is exact and case-sensitive, so "sendinput" does not match. That is why
                // both A and W variants are listed separately.
                if (String.Equals(functionName, candidate, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static Boolean MatchesModule(String moduleName, String[] candidates)
        {
            if (String.IsNullOrEmpty(moduleName)) return false;
            foreach (String candidate in candidates)
            {
                // Case is ignored, but the whole name must match, so a name that carries a path or
                // lacks ".dll" is not recognised.
                if (String.Equals(moduleName, candidate, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
