/*
 * Reads the executable path of a running process and compares such paths. GetSafeCore tries the
 * managed main module first and then a native query through a limited-information handle. It turns
 * every exception into null, so callers get no value instead of a throw. GetSafe adds an optional
 * hinted path that is used only when both reads fail. SamePath turns both paths into full paths
 * and compares them ignoring case. It returns false when either path is blank or cannot be turned
 * into a full path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Safe process-image reading shared by review and polling paths.
    /// </summary>
    internal static class ProcessImagePath
    {
        /// <summary>
        /// The Windows limited-information access right, which is all that
        /// QueryFullProcessImageName needs.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        public static string GetSafe(Process process)
        {
            return GetSafe(process, null);
        }

        /// <summary>
        /// Reads a process image path. When the image cannot be read but a previously
        /// observed absolute path is still an existing file, that path is accepted.
        /// </summary>
        public static string GetSafe(Process process, string hintedImagePath)
        {
            // The live read wins whenever it gives non-blank text; the hint is only looked at
            // after it fails.
            string actual = GetSafeCore(process);
            if (!string.IsNullOrWhiteSpace(actual))
            {
                return actual;
            }

            try
            {
                // A hint is only returned if it is a rooted path and the file exists at the time
                // of this call; a blank, relative or missing hint gives null.
                if (!string.IsNullOrWhiteSpace(hintedImagePath) &&
                    Path.IsPathRooted(hintedImagePath) &&
                    File.Exists(hintedImagePath))
                {
                    return hintedImagePath;
                }
            }
            catch
            {
                // A hint is only supplemental. Ignore platform rejections.
            }

            return null;
        }

        private static string GetSafeCore(Process process)
        {
            // A null process gives null at once, so both read attempts can assume a real object.
            if (process == null) return null;

            try
            {
                // MainModule is read twice here; any exception it throws is caught and control
                // falls through to the native query below.
                if (process.MainModule != null && !string.IsNullOrEmpty(process.MainModule.FileName))
                {
                    return process.MainModule.FileName;
                }
            }
            catch { }

            IntPtr handle = IntPtr.Zero;
            try
            {
                // QUERY_LIMITED is enough and less likely to be denied across integrity levels.
                handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
                // A zero handle means OpenProcess failed, for example because access was refused
                // or the process has exited, so no query is tried.
                if (handle == IntPtr.Zero) return null;

                // capacity goes in by ref as the buffer size in characters; when the call
                // succeeds, the API writes back the length it used. A path that does not fit gives
                // a failed call and so null.
                int capacity = 1024;
                StringBuilder builder = new StringBuilder(capacity);
                if (QueryFullProcessImageName(handle, 0, builder, ref capacity))
                {
                    return builder.ToString();
                }
                return null;
            }
            catch { return null; }
            finally
            {
                // Runs on every exit from the try, including the early null returns and caught
                // exceptions, so the handle is closed exactly once whenever it was opened.
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }
        }

        public static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            // Example: "C:\Tools\..\App.exe" and "c:\app.exe" both become "C:\App.exe" or its case
            // variant and compare equal; a path that GetFullPath rejects gives false.
            try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
