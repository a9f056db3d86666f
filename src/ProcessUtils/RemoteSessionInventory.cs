/*
 * Queries WMI for the display-class PnP devices and keeps only those whose enumerator is in
 * CameraDeviceInventory.VirtualEnumerators, recording each one's name, device id, enumerator and
 * driver service. Any failure leaves an empty list with a reason set, instead of throwing.
 */
using System;
using System.Management;
using SebWindowsClient.DesktopUtils;
using SebWindowsClient.DiagnosticsUtils;
using SebWindowsClient.XULRunnerCommunication;

namespace SebWindowsClient.ProcessUtils
{
    internal static class RemoteSessionInventory
    {
        /// <summary>
        /// The remote-session state of this machine: the display adapters that sit on a software
        /// enumerator rather than a hardware bus.
        /// </summary>
        internal static RemoteSessionState Snapshot()
        {
            var state = new RemoteSessionState();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, Service FROM Win32_PnPEntity WHERE PNPClass = 'Display'"))
                using (var adapters = searcher.Get())
                {
                    foreach (ManagementBaseObject adapter in adapters)
                    {
                        string pnpDeviceId = adapter["PNPDeviceID"] as string;
                        string enumerator = CameraDeviceInventory.EnumeratorOf(pnpDeviceId);
                        // Array.IndexOf returns -1 for an enumerator absent from the list, so
                        // every adapter on a hardware bus is skipped.
                        if (Array.IndexOf(CameraDeviceInventory.VirtualEnumerators, enumerator) < 0)
                        {
                            continue;
                        }
                        state.VirtualDisplayAdapters.Add(new VirtualDisplayAdapter
                        {
                            Name = adapter["Name"] as string,
                            PnpDeviceId = pnpDeviceId,
                            Enumerator = enumerator,
                            ServiceName = adapter["Service"] as string
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Cleared so that adapters added before the failure are not passed off as a
                // complete list. The reason tells callers that this empty list means unknown, not
                // none.
                state.VirtualDisplayAdapters.Clear();
                state.DisplayEnumerationFailureReason = "display adapter enumeration failed (" + ex.GetType().Name + ")";
                Logger.AddWarning("Could not enumerate the display adapters", null, ex);
            }
            return state;
        }
    }
}
