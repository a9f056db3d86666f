using System.Diagnostics;

namespace SebWindowsClient.ProcessUtils
{
    internal static class NativeEnvironmentApi
    {
        /// <summary>The image path of a running process, null when it has exited or cannot be read.</summary>
        internal static string TryGetProcessImagePath(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    return ProcessImagePath.GetSafe(process);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
