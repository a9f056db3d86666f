using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using SebWindowsClient.ConfigurationUtils;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Identifies virtual network adapters so the exam client reports the hardware's own
    /// MAC address, not one minted by a virtualisation layer.
    /// <para>
    /// Detection is by a small set of OUI prefixes known to be assigned to software
    /// hypervisors, plus descriptive matching for tunnel and loopback adapters, plus the
    /// loopback and tunnel interface types.
    /// </para>
    /// </summary>
    internal static class NetworkAdapterInventory
    {
        private sealed class AdapterFacts
        {
            internal string Name;
            internal string Description;
            internal string Mac;
            internal bool IsVirtual;
            internal bool IsUp;
            internal NetworkInterfaceType Type;
        }

        // Hypervisor / virtual-adapter OUI prefixes.
        private static readonly string[] VirtualOuiPrefixes =
        {
            // VirtualBox
            "0A0027", "080027",
            // VMware
            "000569",
            "000C29", "001C14", "005056",
            // Hyper-V, Xen
            "00155D", "00163E",
            // Parallels
            "001C42",
            // Microsoft Virtual PC
            "0003FF",
        };

        // Description-string markers that signal a virtual NIC where the OUI is absent
        // or unhelpful (tunnel adapters and loopback pseudo-devices). All matched
        // case-insensitively against the adapter description.
        private static readonly string[] VirtualDescriptionMarkers =
        {
            "virtualbox", "vmware", "hyper-v", "virtual ethernet",
            "vethernet", "vmnet", "tap-windows", "tap adapter",
            "openvpn", "wireguard", "wintun", "zerotier", "hamachi",
            "nordlynx", "teredo", "loopback",
            "wan miniport", "bluetooth device (personal area network)",
        };

        private static readonly object Gate = new object();
        private static bool _collected;

        private static string _physicalMac = string.Empty;
        private static List<string> _virtualAdapters = new List<string>();

        // Sets of adapter MACs (keyed by normalised MAC string) so a reported MAC can be
        // classified by lookup rather than re-enumerating adapters.
        private static readonly HashSet<string> _virtualMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _physicalMacs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MAC address of the physical network adapter, normalised to colon-separated
        /// uppercase form (e.g. <c>00:11:22:33:44:55</c>). Empty when no physical adapter
        /// could be identified.
        /// </summary>
        internal static string PhysicalMacAddress
        {
            get
            {
                Collect();
                return _physicalMac;
            }
        }

        /// <summary>
        /// List of virtual adapters present on the host as
        /// <c>"&lt;description&gt; (&lt;mac&gt;)"</c> strings.
        /// Empty list when none detected.
        /// </summary>
        internal static List<string> VirtualNetworkAdapters
        {
            get
            {
                Collect();
                return _virtualAdapters;
            }
        }

        /// <summary>
        /// Returns true when the supplied reported MAC belongs to a virtual network adapter
        /// per SEB's own enumeration, falling back to the OUI heuristic for unknown MACs.
        /// </summary>
        internal static bool ReportedIdentityIsVirtual(string reportedMac)
        {
            if (string.IsNullOrEmpty(reportedMac)) return false;
            var normalised = Normalize(reportedMac);
            if (normalised.Length < 6) return false;

            Collect();

            lock (Gate)
            {
                if (_virtualMacs.Contains(normalised)) return true;
                if (_physicalMacs.Contains(normalised)) return false;
            }

            // Not in either cache, satisfy this with the OUI heuristic.
            return IsVirtualOui(normalised);
        }

        /// <summary>
        /// Run a single enumeration pass. This is a one-time run: later calls return
        /// immediately, even when the first pass failed.
        /// </summary>
        private static void Collect()
        {
            lock (Gate)
            {
                if (_collected) return;
                _collected = true;

                try
                {
                    var adapters = new List<AdapterFacts>();
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        string mac;
                        try
                        {
                            // Adapters whose address cannot be read are skipped.
                            mac = Normalize(nic.GetPhysicalAddress().ToString());
                        }
                        catch
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(mac)) continue;

                        var description = nic.Description ?? string.Empty;
                        bool isVirtual =
                            IsVirtualOui(mac) ||
                            VirtualDescriptionMarkers.Any(m =>
                                description.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) ||
                            nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                            nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel;

                        adapters.Add(new AdapterFacts
                        {
                            Name = nic.Name,
                            Description = description,
                            Mac = mac,
                            IsVirtual = isVirtual,
                            IsUp = nic.OperationalStatus == OperationalStatus.Up,
                            Type = nic.NetworkInterfaceType,
                        });
                    }

                    foreach (var a in adapters)
                    {
                        if (a.IsVirtual) _virtualMacs.Add(a.Mac);
                        else _physicalMacs.Add(a.Mac);
                    }

                    _virtualAdapters = adapters
                        .Where(f => f.IsVirtual)
                        .Select(f => string.Format("{0} ({1})", f.Description, Pretty(f.Mac)))
                        .Distinct()
                        .ToList();

                    // Prefer Ethernet / WLAN that is UP, not virtual, then anything else.
                    var physical =
                        adapters.FirstOrDefault(f =>
                            !f.IsVirtual && f.IsUp && IsRealNicType(f.Type)) ??
                        adapters.FirstOrDefault(f => !f.IsVirtual && f.IsUp) ??
                        adapters.FirstOrDefault(f => !f.IsVirtual);

                    _physicalMac = physical == null ? string.Empty : Pretty(physical.Mac);

                    // Diagnostic line, only when a virtual adapter is found, to keep noise
                    // off the log.
                    if (_virtualAdapters.Count > 0)
                    {
                        Logger.AddInformation(
                            string.Format(
                                "Virtual network adapters present ({0}): {1}. Physical NIC resolved as {2}.",
                                _virtualAdapters.Count,
                                string.Join("; ", _virtualAdapters),
                                string.IsNullOrEmpty(_physicalMac) ? "<none found>" : _physicalMac),
                            null, null, null);
                    }
                }
                catch (Exception ex)
                {
                    // Enumeration is best-effort: never throw at the caller; log the failure once and keep the empty state.
                    try { Logger.AddInformation("NetworkAdapterInventory failed: " + ex.Message, null, null, null); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Heuristic for "is this a real physical NIC type", used to rank candidates
        /// for the physical adapter.
        /// </summary>
        private static bool IsRealNicType(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Ethernet
                || type == NetworkInterfaceType.GigabitEthernet
                || type == NetworkInterfaceType.FastEthernetT
                || type == NetworkInterfaceType.FastEthernetFx
                || type == NetworkInterfaceType.Wireless80211;
        }

        private static bool IsVirtualOui(string normalizedMac)
        {
            if (normalizedMac.Length < 6) return false;
            string oui = normalizedMac.Substring(0, 6);
            return VirtualOuiPrefixes.Any(p => string.Equals(p, oui, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Normalise a MAC string to its uppercase hex digits, no separators.
        /// </summary>
        private static string Normalize(string mac)
        {
            if (string.IsNullOrEmpty(mac)) return string.Empty;
            return new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Pretty-print a normalised MAC as <c>00:11:22:33:44:55</c>. Empty in, empty out.
        /// </summary>
        private static string Pretty(string normalizedMac)
        {
            if (string.IsNullOrEmpty(normalizedMac)) return string.Empty;
            var parts = new List<string>();
            for (int i = 0; i + 1 < normalizedMac.Length; i += 2)
            {
                parts.Add(normalizedMac.Substring(i, 2));
            }
            return string.Join(":", parts);
        }
    }
}
