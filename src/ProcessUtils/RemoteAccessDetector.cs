/*
 * Scores processes that hold a listening TCP socket on a non-loopback address and keeps one
 * finding per executable across scans. Scan enumerates IPv6 and IPv4 listeners grouped by PID, and
 * Examine filters out unreadable, SEB, Microsoft-system and allow-listed images. Score then weighs
 * the socket, the imported capability groups and ownership of a virtual display adapter. Record
 * merges each observation into Findings under Lock and passes actionable ones to the
 * suspicious-process monitor once the lock is released. UpdateVerdicts then recomputes every
 * finding's verdict from the current settings and the monitor's termination flags. Scan counters
 * and failure reasons are kept next to the findings for SnapshotHealth, and every static field is
 * read and written under the single Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;
using SebWindowsClient.XULRunnerCommunication;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Detects software outside SEB that listens on a non-loopback TCP port and may offer remote control
    /// of the machine.
    ///
    /// Each listening process is a candidate; its image, its signature, the APIs it imports and whether
    /// it owns a virtual display adapter decide how strongly it is scored. Every finding is recorded and
    /// reported; findings that reach the actionable threshold are handed to the suspicious-process
    /// enforcer, and they are only marked for termination when enforceRemoteAccessKills is on.
    /// </summary>
    internal static class RemoteAccessDetector
    {
        /// <summary>
        /// Caps both the number of distinct images kept in Findings and the number of entries kept
        /// in DisplayNames.
        /// </summary>
        private const int MaxTrackedFindings = 64;
        /// <summary>
        /// Upper bound on the signal strings that ApplyObservation copies into a stored record.
        /// </summary>
        private const int MaxSignalsPerRecord = 8;
        /// <summary>
        /// Per-PID cap shared by the IPv6 and IPv4 legs; further sockets of the same process are
        /// dropped, not counted.
        /// </summary>
        private const int MaxEndpointsPerRecord = 6;
        private const int MaxListeningProcessesExamined = 256;
        /// <summary>
        /// Floor for the configured remoteAccessActionableScore. With the listening socket worth 3,
        /// an observation also needs a 3-point signal, or two signals that add up, to reach it.
        /// </summary>
        private const int MinimumActionableScore = 6;
        /// <summary>
        /// Reported as SchemaVersion in every health snapshot.
        /// </summary>
        private const string HealthSchemaVersion = "1";

        /// <summary>
        /// Guards every static field below: findings, display names and the scan counters.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Keyed by lower-cased image path (see KeyFor), so all processes running the same
        /// executable share one finding.
        /// </summary>
        private static readonly Dictionary<string, RemoteAccessDetection> Findings =
            new Dictionary<string, RemoteAccessDetection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a lower-cased process name to the display name stored by RecordDisplayName; lookups
        /// ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts only scans that got past the settings check; a scan with detection turned off
        /// does not advance it.
        /// </summary>
        private static int scansCompleted;
        /// <summary>
        /// firstScanAt is set by the first completed scan only, while lastScanAt moves with every
        /// completed scan and every Record call.
        /// </summary>
        private static string firstScanAt;
        private static string lastScanAt;

        // Most recent scan's failure context, so the health probe (and the operator) can tell "clean host"
        // apart from "the scanner never looked".
        private static int lastListenersSeen;
        private static int lastListenersImageUnreadable;
        private static int lastListenersExcluded;
        private static string lastEnumerationFailureReason;

        /// <summary>
        /// Runs one detection pass: enumerate listeners, examine each PID, record the results and
        /// refresh verdicts. Any exception is logged and swallowed, so the caller's timer keeps
        /// running.
        /// </summary>
        internal static void Scan()
        {
            // The session snapshot is taken before the settings check; here only its virtual
            // display adapters are used, to learn which service names own one.
            RemoteSessionState sessionState = RemoteSessionInventory.Snapshot();

            // With detection off, nothing is counted or updated, and existing findings keep their
            // last verdicts.
            if (!SEBSettings.detectRemoteAccessProcesses)
            {
                return;
            }

            try
            {
                string enumerationFailureReason;
                // The map can be empty while a failure reason is set, which lets the health
                // counters tell a blind probe from a quiet host.
                Dictionary<int, List<IPEndPoint>> listeners = ListeningProcesses(out enumerationFailureReason);

                // No listeners still counts as a completed scan, and verdicts are refreshed so a
                // settings change reaches existing findings even when nothing listens now.
                if (listeners.Count == 0)
                {
                    RecordScanCompleted(0, 0, 0, enumerationFailureReason, listenersTruncated: false);
                    UpdateVerdicts();
                    return;
                }

                // PID-to-service map; it attaches a service name to each observation, and that
                // name is matched against the virtual-adapter services.
                Dictionary<int, string> serviceNames = WindowsServiceControlHelper.ServiceNamesByPid();
                HashSet<string> virtualAdapterServices = VirtualAdapterServiceNames(sessionState);

                List<RemoteAccessObservation> observations = new List<RemoteAccessObservation>();
                int imageUnreadable = 0;
                int excluded = 0;
                int listenersExamined = 0;
                bool listenersTruncated = false;

                // A tool with an unbounded number of listeners must not be able to pin this thread inside
                // one scan; anything past the ceiling is not examined.
                foreach (KeyValuePair<int, List<IPEndPoint>> entry in listeners)
                {
                    // The counter is compared before it grows, so exactly
                    // MaxListeningProcessesExamined entries are examined. With 300 listeners,
                    // entries 0 to 255 are examined, and the 257th sets the truncation flag and
                    // breaks.
                    if (listenersExamined++ >= MaxListeningProcessesExamined)
                    {
                        listenersTruncated = true;
                        Logger.AddWarning(string.Format(
                            "Remote-access scan stopped after {0} listening processes; {1} were present. Findings from this scan are incomplete.",
                            MaxListeningProcessesExamined, listeners.Count));
                        break;
                    }
                    // The two counters go by ref, so Examine tallies unreadable and excluded
                    // listeners while returning only the observation.
                    RemoteAccessObservation observation = Examine(entry.Key, entry.Value, serviceNames, virtualAdapterServices, ref imageUnreadable, ref excluded);
                    if (observation != null)
                    {
                        observations.Add(observation);
                    }
                }

                // listeners.Count is the full count, including any entries the ceiling left
                // unexamined.
                RecordScanCompleted(listeners.Count, imageUnreadable, excluded, enumerationFailureReason, listenersTruncated);
                // Record merges the observations, sends the actionable ones to enforcement and
                // ends with its own verdict refresh.
                Record(observations);

                // Every listener on the box was one we could not read; the elevation state is logged with it
                // because it decides which images are readable.
                if (imageUnreadable > 0
                    && imageUnreadable == listeners.Count)
                {
                    Logger.AddWarning(string.Format(
                        "Remote-access scan could not read the image of ANY of the {0} listening process(es) on this machine ({1}). "
                        + "Service-hosted remote-access software cannot be detected in this state.",
                        listeners.Count, SebElevationState.Describe()));
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Remote-access scan failed", null, ex);
            }
        }

        /// <summary>
        /// Enumerates every listening TCP socket, IPv4 and IPv6, grouped by owning PID.
        ///
        /// The IPv6 leg is read with GetExtendedTcpTable directly, using the fixed layout of
        /// MIB_TCP6ROW_OWNER_PID.
        ///
        /// A failure to enumerate the IPv4 table is reported to the caller rather than silently reported as
        /// "no listeners": a clean host and a broken probe must not look identical.
        /// </summary>
        private static Dictionary<int, List<IPEndPoint>> ListeningProcesses(out string failureReason)
        {
            failureReason = null;
            Dictionary<int, List<IPEndPoint>> listeners = new Dictionary<int, List<IPEndPoint>>();

            // IPv6 is read first and may set failureReason; an IPv4 failure below overwrites that
            // reason with its own.
            AddIpv6Listeners(listeners, ref failureReason);

            try
            {
                foreach (TcpRow row in ManagedIpHelper.GetExtendedTcpTable(true))
                {
                    // Only sockets in the Listen state count, and PIDs 0 through 4 are skipped,
                    // which covers the System Idle and System processes.
                    if (row.State != TcpState.Listen || row.ProcessId <= 4)
                    {
                        continue;
                    }
                    IPEndPoint local = row.LocalEndPoint;
                    if (local == null || IPAddress.IsLoopback(local.Address))
                    {
                        continue;
                    }
                    List<IPEndPoint> endpoints;
                    if (!listeners.TryGetValue(row.ProcessId, out endpoints))
                    {
                        endpoints = new List<IPEndPoint>();
                        listeners[row.ProcessId] = endpoints;
                    }
                    // This cap is shared with the IPv6 leg, so a PID that already has six IPv6
                    // endpoints gets none of its IPv4 ones.
                    if (endpoints.Count < MaxEndpointsPerRecord)
                    {
                        endpoints.Add(local);
                    }
                }
            }
            catch (Exception ex)
            {
                failureReason = "TCP table enumeration failed (" + ex.GetType().Name + ")";
                Logger.AddWarning("Could not enumerate listening sockets", null, ex);
            }

            return listeners;
        }

        // Native TCPv6 table reader.
        //
        // According to Microsoft's TCP table client documentation, MIB_TCPROW_OWNER_PID and
        // MIB_TCP6ROW_OWNER_PID are fixed-format layouts for Windows XP SP2 and newer. MIB_TCP6ROW_OWNER_PID
        // therefore has a constant size of 56 bytes and this method uses fixed offsets:
        //
        //   0..15   ucLocalAddr[16]
        //   16..19  dwLocalScopeId
        //   20..23  dwLocalPort            (network byte order in the first two bytes)
        //   24      ucRemoteAddr[16]
        //   40      dwRemoteScopeId
        //   44      dwRemotePort
        //   48      dwState                (MIB_TCP_STATE_LISTEN == 2)
        //   52      dwOwningPid
        //
        // AF_INET6 == 23, TCP_TABLE_OWNER_PID_LISTENER == 3, ERROR_INSUFFICIENT_BUFFER == 122,
        // ERROR_NOT_SUPPORTED == 50 (IPv6 turned off or the stack absent).
        private const int AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
        private const int MIB_TCP_STATE_LISTEN = 2;
        private const int ERROR_NOT_SUPPORTED = 50;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int Tcp6RowSize = 56;
        private const int Tcp6StateOffset = 48;
        private const int Tcp6OwningPidOffset = 52;
        /// <summary>
        /// Upper bound on rows walked in one table, whatever the buffer holds.
        /// </summary>
        private const int MaxTcp6Rows = 4096;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, int tcpTableType, int reserved);

        /// <summary>
        /// Appends non-loopback IPv6 listeners to the shared map. It sets failureReason only when
        /// no reason is set yet and treats ERROR_NOT_SUPPORTED as no IPv6 rather than a failure.
        /// The native buffer is freed in finally on every path.
        /// </summary>
        private static void AddIpv6Listeners(Dictionary<int, List<IPEndPoint>> listeners, ref string failureReason)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int size = 0;
                // Sizing call: with a null buffer and a size of 0, the API writes the size it
                // needs into size.
                uint rc = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_LISTENER, 0);
                // A size of zero leaves nothing to read. Not-supported and insufficient-buffer
                // results are expected here and leave failureReason untouched.
                if (size <= 0)
                {
                    if (string.IsNullOrEmpty(failureReason) && rc != 0
                        && rc != ERROR_NOT_SUPPORTED && rc != ERROR_INSUFFICIENT_BUFFER)
                    {
                        failureReason = "IPv6 TCP table could not be sized, win32 " + rc;
                    }
                    return;
                }

                buffer = Marshal.AllocHGlobal(size);
                // The table can change between the two calls. Any nonzero result other than
                // not-supported, including a buffer that became too small, ends this leg with a
                // reason.
                rc = GetExtendedTcpTable(buffer, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_LISTENER, 0);
                if (rc != 0)
                {
                    if (string.IsNullOrEmpty(failureReason) && rc != ERROR_NOT_SUPPORTED)
                    {
                        failureReason = "IPv6 TCP table unavailable, win32 " + rc;
                    }
                    return;
                }

                // The table starts with a 4-byte row count, followed by the rows.
                int rowCount = Marshal.ReadInt32(buffer);
                if (rowCount <= 0)
                {
                    return;
                }
                // The reported count is trusted only as far as the buffer holds whole rows. For
                // example, a size of 116 gives (116 - 4) / 56 = 2, so a reported count of 5 is cut
                // to 2.
                int capacity = (size - 4) / Tcp6RowSize;
                if (rowCount > capacity)
                {
                    rowCount = capacity;
                }
                // This runs after the capacity clamp, so the note reports the clamped count.
                if (rowCount > MaxTcp6Rows)
                {
                    string note = "IPv6 listener table returned " + rowCount
                        + " rows, above the ceiling of " + MaxTcp6Rows + "; only the first " + MaxTcp6Rows + " were examined";
                    if (string.IsNullOrEmpty(failureReason))
                    {
                        failureReason = note;
                    }
                    Logger.AddWarning("Remote-access scan: " + note + ".");
                    rowCount = MaxTcp6Rows;
                }

                // Rows start right after the 4-byte count, so row i begins at buffer + 4 + i * 56.
                long firstRow = buffer.ToInt64() + 4;
                for (int i = 0; i < rowCount; i++)
                {
                    IntPtr row = new IntPtr(firstRow + (long)i * Tcp6RowSize);
                    int state = Marshal.ReadInt32(row, Tcp6StateOffset);
                    if (state != MIB_TCP_STATE_LISTEN)
                    {
                        continue;
                    }
                    int pid = Marshal.ReadInt32(row, Tcp6OwningPidOffset);
                    // Same PID filter as the IPv4 leg.
                    if (pid <= 4)
                    {
                        continue;
                    }

                    byte[] addressBytes = new byte[16];
                    // The first 16 bytes of a row are the local address, and the 4 bytes at offset
                    // 16 are its scope id.
                    Marshal.Copy(row, addressBytes, 0, 16);
                    IPAddress address;
                    try
                    {
                        address = new IPAddress(addressBytes, (uint)Marshal.ReadInt32(row, 16));
                    }
                    catch
                    {
                        // A row whose address cannot be built is skipped rather than aborting the
                        // whole table.
                        continue;
                    }
                    // The wider check also drops IPv4-mapped loopback addresses.
                    if (IsLoopbackAddress(address))
                    {
                        continue;
                    }

                    // dwLocalPort is stored in network byte order; the first two bytes are the port.
                    byte[] portBytes = new byte[4];
                    Marshal.Copy(new IntPtr(row.ToInt64() + 20), portBytes, 0, 4);
                    // For example, the bytes 0x1F and 0x90 give (31 << 8) | 144 = 8080.
                    int port = (portBytes[0] << 8) | portBytes[1];

                    List<IPEndPoint> endpoints;
                    if (!listeners.TryGetValue(pid, out endpoints))
                    {
                        endpoints = new List<IPEndPoint>();
                        listeners[pid] = endpoints;
                    }
                    if (endpoints.Count < MaxEndpointsPerRecord)
                    {
                        endpoints.Add(new IPEndPoint(address, port));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged but do not set failureReason, and the IPv4 leg still
                // runs afterwards.
                Logger.AddWarning("Could not enumerate IPv6 listening sockets", null, ex);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    try
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// IsLoopback misses IPv4-mapped loopback (::ffff:127.0.0.1), which the dual-stack listener table
        /// can return as the local address of a socket that is only reachable on 127.0.0.1.
        /// </summary>
        private static bool IsLoopbackAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            try
            {
                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    return false;
                }
                byte[] bytes = address.GetAddressBytes();
                if (bytes.Length != 16)
                {
                    return false;
                }
                for (int i = 0; i < 10; i++)
                {
                    if (bytes[i] != 0)
                    {
                        return false;
                    }
                }
                if (bytes[10] != 0xff || bytes[11] != 0xff)
                {
                    return false;
                }
                return IPAddress.IsLoopback(new IPAddress(new[] { bytes[12], bytes[13], bytes[14], bytes[15] }));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns service names of virtual display adapters from the snapshot. A null snapshot, a
        /// null list, null entries and blank names add nothing, so the set may be empty but is
        /// never null.
        /// </summary>
        private static HashSet<string> VirtualAdapterServiceNames(RemoteSessionState sessionState)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (sessionState == null || sessionState.VirtualDisplayAdapters == null)
            {
                return names;
            }
            foreach (VirtualDisplayAdapter adapter in sessionState.VirtualDisplayAdapters)
            {
                if (adapter != null && !string.IsNullOrWhiteSpace(adapter.ServiceName))
                {
                    names.Add(adapter.ServiceName);
                }
            }
            return names;
        }

        /// <summary>
        /// Turns one listening PID into an observation, or returns null after bumping one counter.
        /// The checks run in order: readable path, SEB image, classification, Microsoft-system
        /// trust class, publisher allow-list. Only an image that passes all of them has its
        /// capabilities inspected and is scored.
        /// </summary>
        private static RemoteAccessObservation Examine(int pid, List<IPEndPoint> endpoints, Dictionary<int, string> services,
            HashSet<string> virtualAdapterServices, ref int imageUnreadable, ref int excluded)
        {
            string imagePath = NativeEnvironmentApi.TryGetProcessImagePath(pid);
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                imageUnreadable++;
                return null;
            }

            // SEB's own processes and the exam browser it spawns are never scored.
            if (SuspiciousProcessEnforcer.IsSebOrExamBrowserImage(imagePath))
            {
                excluded++;
                return null;
            }

            ProcessClassification classification;
            try
            {
                // A throwing classifier counts the listener as unreadable, the same as a null
                // result.
                classification = ProcessClassifier.ClassifyImage(imagePath);
            }
            catch (Exception ex)
            {
                Logger.AddVerbose("Could not classify a listening process image: " + ex.Message);
                imageUnreadable++;
                return null;
            }

            if (classification == null)
            {
                imageUnreadable++;
                return null;
            }
            if (classification.TrustClass == ProcessTrustClass.MicrosoftSystem)
            {
                excluded++;
                return null;
            }

            string serviceName;
            // A PID that hosts no service leaves serviceName null, which Score treats as no
            // virtual-adapter match.
            services.TryGetValue(pid, out serviceName);

            RemoteAccessObservation observation = new RemoteAccessObservation
            {
                ProcessId = pid,
                ImagePath = imagePath,
                ProcessName = ProcessNameFor(imagePath),
                Classification = classification,
                ServiceName = serviceName,
                Endpoints = endpoints,
            };

            // An operator's publisher exemption is applied before the signals are weighed, so a validly
            // signed image from an allow-listed publisher is recorded as excused rather than scored.
            if (classification.SignatureValid && IsAllowListedPublisher(classification.SignerName))
            {
                // The excused observation still reaches Record with score 1 and no independent
                // signals. It shows up as a report-only finding while also counting as excluded.
                observation.AllowListedPublisher = true;
                observation.Signals.Add("signed by an allow-listed publisher (" + classification.SignerName + ")");
                excluded++;
                observation.Score = 1;
                observation.IndependentSignals = 0;
                return observation;
            }

            observation.Capabilities = ImageCapabilityInspector.Inspect(imagePath);
            Score(observation, virtualAdapterServices);
            return observation;
        }

        /// <summary>
        /// Adds weighted signals: 3 for the socket, at most one capability signal (3, 2, 2 or 1),
        /// and 3 for owning a virtual display adapter, so scores range from 3 to 9. For example,
        /// injection plus capture plus an adapter service gives 3 + 3 + 3 = 9 with three
        /// independent signals.
        /// </summary>
        private static void Score(RemoteAccessObservation observation, HashSet<string> virtualAdapterServices)
        {
            int score = 0;
            int independent = 0;

            // Every observation reaching this method listens, so this base is unconditional.
            score += 3;
            independent++;
            observation.Signals.Add("listening on a non-loopback TCP port (" + DescribeEndpoints(observation.Endpoints) + ")");

            ImageCapabilities capabilities = observation.Capabilities;
            // Unread capabilities mark the observation degraded without lowering its score; the
            // adapter signal can still lift it to 6 with two independent signals.
            if (capabilities == null || !capabilities.Inspected)
            {
                observation.Degraded = true;
                observation.DegradedReason = capabilities == null
                    ? "image capabilities unread"
                    : "image capabilities unread: " + capabilities.NotInspectedReason;
            }
            else
            {
                bool injects = capabilities.Has(ImageCapabilityInspector.CapabilityInputInjection);
                bool captures = capabilities.Has(ImageCapabilityInspector.CapabilityScreenCapture);
                bool attaches = capabilities.Has(ImageCapabilityInspector.CapabilityDesktopAttach);
                bool capturesOrAttaches = captures || attaches;

                // The branches are exclusive, so one image earns at most one capability signal.
                if (injects && capturesOrAttaches)
                {
                    score += 3;
                    independent++;
                    observation.Signals.Add("imports input-injection APIs together with "
                        + (captures ? "screen-capture APIs" : "desktop-attachment APIs (OpenInputDesktop/SetThreadDesktop)"));
                }
                else if (injects)
                {
                    score += 2;
                    independent++;
                    observation.Signals.Add("imports input-injection APIs only (no screen capture, no desktop attach)");
                }
                else if (captures)
                {
                    score += 2;
                    independent++;
                    observation.Signals.Add("imports screen-capture APIs (no input injection)");
                }
                else if (attaches)
                {
                    // Weak on its own; it does not count as an independent signal.
                    score += 1;
                    observation.Signals.Add("imports desktop-attachment APIs (no input injection)");
                }
            }

            // Matching is by service name only and ignores case through the set's comparer.
            if (!string.IsNullOrWhiteSpace(observation.ServiceName)
                && virtualAdapterServices.Contains(observation.ServiceName))
            {
                score += 3;
                independent++;
                observation.Signals.Add("owns a virtual display adapter");
            }

            observation.Score = score;
            observation.IndependentSignals = independent;
        }

        /// <summary>
        /// True when an observation reaches the configured actionable score (never below the minimum) and
        /// has at least two independent signals. A score alone is not enough: the listening socket by
        /// itself must not produce a finding that enforces a kill.
        /// </summary>
        internal static bool IsActionable(RemoteAccessObservation observation)
        {
            // For example, a configured 4 is raised to 6, so listening plus input injection alone
            // (3 + 2 = 5) stays below the threshold.
            int actionableScore = SEBSettings.remoteAccessActionableScore;
            if (actionableScore < MinimumActionableScore)
            {
                actionableScore = MinimumActionableScore;
            }
            if (observation == null || observation.AllowListedPublisher)
            {
                return false;
            }
            return observation.Score >= actionableScore && observation.IndependentSignals >= 2;
        }

        /// <summary>
        /// Merges one scan's observations into Findings under Lock. After releasing the lock, it
        /// hands each actionable observation to Enforce and refreshes all verdicts.
        /// </summary>
        private static void Record(List<RemoteAccessObservation> observations)
        {
            // Local time in a fixed sortable format; every record touched in this call gets the
            // same stamp.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            List<RemoteAccessObservation> toKill = new List<RemoteAccessObservation>();

            lock (Lock)
            {
                lastScanAt = now;

                foreach (RemoteAccessObservation observation in observations)
                {
                    // Observations without a positive score are not recorded.
                    if (observation.Score <= 0)
                    {
                        continue;
                    }

                    string key = KeyFor(observation);
                    RemoteAccessDetection record;
                    // An image already held is updated even at the cap; only new images are
                    // refused once 64 are held.
                    if (!Findings.TryGetValue(key, out record))
                    {
                        if (Findings.Count >= MaxTrackedFindings)
                        {
                            // A normal machine produces a handful of findings; one that runs a fleet of
                            // these must not grow this without bound either.
                            Logger.AddWarning(string.Format(
                                "Remote-access findings are capped at {0}; '{1}' ({2}) was NOT recorded. "
                                + "Findings from this session are incomplete.",
                                MaxTrackedFindings, observation.ProcessName, observation.ImagePath ?? "<unreadable path>"));
                            continue;
                        }
                        record = new RemoteAccessDetection
                        {
                            ProcessName = observation.ProcessName,
                            FullPath = observation.ImagePath,
                            FirstSeenAt = now,
                        };
                        Findings[key] = record;
                    }

                    // These fields follow the latest observation, while the scored details below
                    // change only when the score rises.
                    record.LastSeenAt = now;
                    record.NoOfObservations++;
                    record.ProcessId = observation.ProcessId;
                    record.ServiceName = observation.ServiceName;
                    // Reflects the latest observation only, so an image later seen without the
                    // exemption loses this flag.
                    record.SuppressedByAllowList = observation.AllowListedPublisher;

                    // Strictly greater, so a tie keeps the earlier details. For example, a record
                    // at 6 ignores a later 6 but takes a 9.
                    if (observation.Score > record.Score)
                    {
                        ApplyObservation(record, observation);
                    }

                    bool actionable = IsActionable(observation);
                    // Sticky: once any observation was actionable the record stays actionable,
                    // even if later scores are lower.
                    record.Actionable = record.Actionable || actionable;

                    if (actionable)
                    {
                        toKill.Add(observation);
                    }
                }
            }

            // Runs after the lock is released, so the monitor is called without Lock held. An
            // actionable image is sent again on every scan that finds it.
            foreach (RemoteAccessObservation observation in toKill)
            {
                Enforce(observation);
            }

            UpdateVerdicts();
        }

        /// <summary>
        /// Copies the details of the highest-scoring observation so far into the record. Signals
        /// are cut to MaxSignalsPerRecord and endpoints are turned into strings. Product and
        /// company names keep their old values when capabilities are missing.
        /// </summary>
        private static void ApplyObservation(RemoteAccessDetection record, RemoteAccessObservation observation)
        {
            record.Score = observation.Score;
            record.IndependentSignals = observation.IndependentSignals;
            record.Signer = observation.Classification.SignerName;
            record.TrustClass = observation.Classification.TrustClass.ToString();
            record.Degraded = observation.Degraded;
            record.DegradedReason = observation.DegradedReason;
            record.Signals = observation.Signals.Count > MaxSignalsPerRecord
                ? observation.Signals.GetRange(0, MaxSignalsPerRecord)
                : new List<string>(observation.Signals);
            record.ListeningEndpoints = new List<string>();
            foreach (IPEndPoint endpoint in observation.Endpoints)
            {
                record.ListeningEndpoints.Add(endpoint.ToString());
            }
            if (observation.Capabilities != null)
            {
                record.Capabilities = observation.Capabilities.GroupNames();
                record.ProductName = observation.Capabilities.ProductName;
                record.CompanyName = observation.Capabilities.CompanyName;
            }
        }

        /// <summary>
        /// Hands the finding to the suspicious-process enforcer. This class never kills anything itself.
        /// </summary>
        private static void Enforce(RemoteAccessObservation observation)
        {
            try
            {
                // The reason carries the score and at most the first two signals, for example "6
                // pts: listening on ...; imports input-injection APIs ...".
                string reason = observation.Score + " pts: " + string.Join("; ", observation.Signals.Take(2).ToArray());
                SuspiciousProcessMonitor.RecordRemoteAccessObservation(
                    observation.Classification, observation.ProcessName, reason, observation.ServiceName);
            }
            catch (Exception ex)
            {
                Logger.AddError("Could not record a remote-access finding for enforcement", null, ex);
            }
        }

        /// <summary>
        /// Brings each finding's verdict up to date. Called after every recording -- not only when a record
        /// is first created -- because the inputs to a verdict change afterwards: turning
        /// enforceRemoteAccessKills off must flip an already reported "terminate" record to "report-only".
        /// </summary>
        private static void UpdateVerdicts()
        {
            // Cases are checked in order: not actionable, enforcement off, flagged by the monitor,
            // and otherwise refused by the enforcer. Only the third gives "terminate", and that
            // can change between calls as the settings or the monitor's flags change.
            lock (Lock)
            {
                foreach (RemoteAccessDetection record in Findings.Values)
                {
                    if (!record.Actionable)
                    {
                        record.Verdict = "report-only";
                        // Say WHY it was non-actionable, so "it was seen listening but never enforced"
                        // is not indistinguishable from "it was killed".
                        if (record.SuppressedByAllowList)
                        {
                            record.VerdictReason = "excused by remoteAccessPublisherAllowList before scoring";
                        }
                        else if (record.Degraded)
                        {
                            record.VerdictReason = "below the actionable threshold (" + record.DegradedReason + ")";
                        }
                        else
                        {
                            record.VerdictReason = "below the actionable threshold";
                        }
                    }
                    else if (!SEBSettings.enforceRemoteAccessKills)
                    {
                        record.Verdict = "report-only";
                        record.VerdictReason = "remote-access enforcement off for this exam";
                    }
                    else if (SuspiciousProcessMonitor.IsFlaggedForTermination(record.FullPath, record.ProcessName))
                    {
                        record.Verdict = "terminate";
                        record.VerdictReason = null;
                    }
                    else
                    {
                        record.Verdict = "report-only";
                        record.VerdictReason = "scored actionable but the enforcer refused this image; see suspiciousProcessesDetectedBySEB for the refusal";
                    }
                }
            }
        }

        /// <summary>
        /// Updates the scan counters the health probe reports; without them a clean host and a blind probe
        /// cannot be told apart.
        /// </summary>
        private static void RecordScanCompleted(int listenersSeen, int imageUnreadable, int excluded, string enumerationFailureReason, bool listenersTruncated)
        {
            // Truncation replaces any enumeration failure reason passed in, so the health probe
            // shows that the scan was incomplete.
            if (listenersTruncated)
            {
                enumerationFailureReason = "examined only the first " + MaxListeningProcessesExamined + " of " + listenersSeen + " listeners";
            }
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            lock (Lock)
            {
                scansCompleted++;
                if (firstScanAt == null)
                {
                    firstScanAt = now;
                }
                lastScanAt = now;
                lastListenersSeen = listenersSeen;
                lastListenersImageUnreadable = imageUnreadable;
                lastListenersExcluded = excluded;
                // Keep the most recent failure cause; it is cleared once an enumeration succeeds so the
                // health probe shows the CURRENT state of the probe, not a stale incident.
                lastEnumerationFailureReason = enumerationFailureReason;
            }
        }

        /// <summary>
        /// Builds one consistent health view under Lock. Listener counts describe the latest
        /// completed scan, while finding counts cover the whole session. ActionableFindings counts
        /// records whose sticky Actionable flag is set.
        /// </summary>
        internal static RemoteAccessScanHealth SnapshotHealth()
        {
            lock (Lock)
            {
                int actionable = 0;
                foreach (RemoteAccessDetection record in Findings.Values)
                {
                    if (record.Actionable)
                    {
                        actionable++;
                    }
                }

                return new RemoteAccessScanHealth
                {
                    SchemaVersion = HealthSchemaVersion,
                    Enabled = SEBSettings.detectRemoteAccessProcesses,
                    Enforcing = SEBSettings.enforceRemoteAccessKills,
                    RunningElevated = SebElevationState.IsElevated,
                    ElevationNote = SebElevationState.Describe(),
                    ScansCompleted = scansCompleted,
                    ListenersSeen = lastListenersSeen,
                    ListenersImageUnreadable = lastListenersImageUnreadable,
                    ListenersExcluded = lastListenersExcluded,
                    Findings = Findings.Count,
                    ActionableFindings = actionable,
                    EnumerationFailureReason = lastEnumerationFailureReason,
                    ServicesStoppedBySeb = WindowsServiceControlHelper.StoppedServiceNames(),
                    FirstScanAt = firstScanAt,
                    LastScanAt = lastScanAt,
                };
            }
        }

        /// <summary>
        /// Lower-casing matches the dictionary's case-insensitive comparer; a null path maps to
        /// "&lt;unknown&gt;".
        /// </summary>
        private static string KeyFor(RemoteAccessObservation observation)
        {
            return (observation.ImagePath ?? "<unknown>").ToLowerInvariant();
        }

        /// <summary>
        /// For example, C:\Tools\Viewer.EXE becomes "viewer"; an empty name or a path the call
        /// rejects gives "&lt;unknown&gt;".
        /// </summary>
        private static string ProcessNameFor(string imagePath)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(imagePath);
                return string.IsNullOrEmpty(name) ? "<unknown>" : name.ToLowerInvariant();
            }
            catch
            {
                return "<unknown>";
            }
        }

        /// <summary>
        /// Only the first three endpoints appear in the signal text, though up to six are stored.
        /// </summary>
        private static string DescribeEndpoints(List<IPEndPoint> endpoints)
        {
            if (endpoints == null || endpoints.Count == 0)
            {
                return "none";
            }
            return string.Join(", ", endpoints.Take(3).Select(e => e.ToString()).ToArray());
        }

        /// <summary>
        /// Compares the signer with each configured entry, ignoring case. It accepts an exact
        /// match, or an entry that is a prefix ending where the signer has a non-alphanumeric
        /// character. For example, "Vendor" matches "Vendor, Inc." because a comma follows it.
        /// </summary>
        private static bool IsAllowListedPublisher(string signer)
        {
            if (string.IsNullOrEmpty(signer))
            {
                return false;
            }
            List<string> allowList = SEBSettings.remoteAccessPublisherAllowList;
            if (allowList == null)
            {
                return false;
            }
            string[] preferences;
            try
            {
                preferences = allowList.ToArray();
            }
            catch
            {
                // The allow-list must never become the thing that quits an exam, so a failed read falls
                // back to "not allow-listed" and the next scan tries again.
                return false;
            }
            foreach (string preference in preferences)
            {
                // Entries of one to three characters, such as "ABC", never match any signer.
                if (string.IsNullOrEmpty(preference) || preference.Length < 4)
                {
                    // Too short to be a real vendor name.
                    continue;
                }
                if (string.Equals(signer, preference, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // A prefix of the signer name is accepted only at a word boundary, so "Vendor" matches
                // "Vendor Corporation" but not "VendorX".
                if (signer.Length > preference.Length
                    && signer.StartsWith(preference, StringComparison.OrdinalIgnoreCase)
                    && !char.IsLetterOrDigit(signer[preference.Length]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decoupled copies of the findings, highest score first, so callers never hold the live objects
        /// the detector keeps mutating.
        /// </summary>
        internal static List<RemoteAccessDetection> SnapshotDetections()
        {
            // Returns null rather than an empty list when there are no findings. Ties on score go
            // to the record observed more often.
            lock (Lock)
            {
                if (Findings.Count == 0)
                {
                    return null;
                }
                return Findings.Values
                    .OrderByDescending(r => r.Score)
                    .ThenByDescending(r => r.NoOfObservations)
                    .Select(r => r.Clone())
                    .ToList();
            }
        }

        /// <summary>
        /// An actionable finding for the pre-flight check. DisplayName falls back to the process name when
        /// the image carries no product name.
        /// </summary>
        internal class PreflightTarget
        {
            public string ProcessName;
            public string ImagePath;
            public string DisplayName;
        }

        /// <summary>
        /// Per-scan result for one listening PID; Record folds it into the RemoteAccessDetection
        /// for its image path.
        /// </summary>
        internal class RemoteAccessObservation
        {
            public int ProcessId;
            public string ImagePath;
            public string ProcessName;
            public string ServiceName;
            public ProcessClassification Classification;
            public ImageCapabilities Capabilities;
            public int Score;
            public int IndependentSignals;
            public bool Degraded;
            public string DegradedReason;
            public bool AllowListedPublisher;
            /// <summary>
            /// Examine replaces Endpoints with the enumerated list, while Examine and Score fill
            /// Signals.
            /// </summary>
            public List<IPEndPoint> Endpoints = new List<IPEndPoint>();
            public List<string> Signals = new List<string>();
        }

        /// <summary>
        /// Returns an empty list unless both remote-access and suspicious-process kills are
        /// enforced. Otherwise it lists findings that are actionable, not excused by the allow-list
        /// and flagged for termination by the monitor.
        /// </summary>
        internal static List<PreflightTarget> ActionableForPreflight()
        {
            List<PreflightTarget> targets = new List<PreflightTarget>();
            if (!SEBSettings.enforceRemoteAccessKills || !SEBSettings.enforceSuspiciousProcessKills)
            {
                return targets;
            }
            lock (Lock)
            {
                foreach (RemoteAccessDetection record in Findings.Values)
                {
                    if (!record.Actionable || record.SuppressedByAllowList)
                    {
                        continue;
                    }
                    if (!SuspiciousProcessMonitor.IsFlaggedForTermination(record.FullPath, record.ProcessName))
                    {
                        continue;
                    }
                    targets.Add(new PreflightTarget
                    {
                        ProcessName = record.ProcessName,
                        ImagePath = record.FullPath,
                        DisplayName = !string.IsNullOrWhiteSpace(record.ProductName) ? record.ProductName : record.ProcessName,
                    });
                }
            }
            return targets;
        }

        /// <summary>
        /// Remembers the display name the pre-flight path resolved for a process, so it survives even
        /// after the process has exited.
        /// </summary>
        internal static void RecordDisplayName(string processNameLower, string displayName)
        {
            if (string.IsNullOrWhiteSpace(processNameLower) || string.IsNullOrWhiteSpace(displayName))
            {
                return;
            }
            lock (Lock)
            {
                // The count is checked before the write, so once 64 names are held even an
                // existing name's entry is not updated.
                if (DisplayNames.Count < MaxTrackedFindings)
                {
                    DisplayNames[processNameLower] = displayName;
                }
            }
        }

        /// <summary>
        /// The lookup ignores case through the dictionary comparer; a blank or unknown name gives
        /// null.
        /// </summary>
        internal static string DisplayNameFor(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return null;
            }
            lock (Lock)
            {
                string displayName;
                return DisplayNames.TryGetValue(processName, out displayName) ? displayName : null;
            }
        }

        /// <summary>
        /// Both values are read under Lock, so callers see values written by a scan on another
        /// thread.
        /// </summary>
        internal static int ScansCompleted { get { lock (Lock) return scansCompleted; } }
        internal static string LastScanAt { get { lock (Lock) return lastScanAt; } }
    }
}
