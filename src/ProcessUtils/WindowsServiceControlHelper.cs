using System;
using System.Collections.Generic;
using System.Management;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    internal static class WindowsServiceControlHelper
    {
        /// <summary>
        /// The running Windows services by host process id; services that share one host process are
        /// joined with ", ". A failed enumeration is logged and gives an empty dictionary.
        /// </summary>
        internal static Dictionary<int, string> ServiceNamesByPid()
        {
            var names = new Dictionary<int, string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, ProcessId FROM Win32_Service"))
                using (var services = searcher.Get())
                {
                    foreach (ManagementBaseObject service in services)
                    {
                        int pid = Convert.ToInt32(service["ProcessId"]);
                        string name = service["Name"] as string;
                        if (pid == 0 || string.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                        string existing;
                        names[pid] = names.TryGetValue(pid, out existing) ? existing + ", " + name : name;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddWarning("Could not enumerate the Windows services", null, ex);
                names.Clear();
            }
            return names;
        }

        /// <summary>
        /// The names of the services that SEB stopped. No code in this part of SEB stops a service,
        /// so the list is empty.
        /// </summary>
        internal static List<string> StoppedServiceNames()
        {
            return new List<string>();
        }
    }
}
