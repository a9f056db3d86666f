/*
 * Holds scan state for remote session and environment checks as four data classes.
 * RemoteSessionState records session, desktop and virtual display evidence, and AnySignal folds it
 * into one flag. RemoteAccessScanHealth and EnvironmentScanHealth hold counters, failure reasons
 * and scan times for their scans. EnvironmentScanHealth.Clone copies its lists only when they are
 * non-null. VirtualDisplayAdapter describes one adapter that is listed inside RemoteSessionState.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class RemoteSessionState
    {
        public bool IsRemoteSession { get; set; }

        public List<string> ExtraActiveSessions { get; set; }

        public string SessionEnumerationFailureReason { get; set; }

        public int ConsoleSessionId { get; set; }

        public List<string> UnexpectedDesktops { get; set; }

        public List<VirtualDisplayAdapter> VirtualDisplayAdapters { get; set; }

        public string DisplayEnumerationFailureReason { get; set; }

        /// <summary>
        /// The three lists start empty and ConsoleSessionId starts at -1, so a new object reports
        /// no signal from AnySignal.
        /// </summary>
        public RemoteSessionState()
        {
            ExtraActiveSessions = new List<string>();
            UnexpectedDesktops = new List<string>();
            VirtualDisplayAdapters = new List<VirtualDisplayAdapter>();
            ConsoleSessionId = -1;
        }

        /// <summary>
        /// True when IsRemoteSession is set or any of the three lists has items. A null list counts
        /// as empty instead of throwing. Example: IsRemoteSession false, ExtraActiveSessions empty,
        /// UnexpectedDesktops null and one VirtualDisplayAdapter gives true. The two failure-reason
        /// strings and ConsoleSessionId are not consulted, so a failed enumeration alone gives
        /// false.
        /// </summary>
        public bool AnySignal() =>
            IsRemoteSession
            || (ExtraActiveSessions != null && ExtraActiveSessions.Count > 0)
            || (UnexpectedDesktops != null && UnexpectedDesktops.Count > 0)
            || (VirtualDisplayAdapters != null && VirtualDisplayAdapters.Count > 0);
    }

    /// <summary>
    /// Counters and notes for remote access scans, with no logic of its own. ServicesStoppedBySeb
    /// is not set by the constructor and stays null until assigned.
    /// </summary>
    public class RemoteAccessScanHealth
    {
        public string SchemaVersion { get; set; }

        public bool Enabled { get; set; }

        public bool Enforcing { get; set; }

        public bool RunningElevated { get; set; }

        public string ElevationNote { get; set; }

        public int ScansCompleted { get; set; }

        public int ListenersSeen { get; set; }

        public int ListenersImageUnreadable { get; set; }

        public int ListenersExcluded { get; set; }

        public int Findings { get; set; }

        public int ActionableFindings { get; set; }

        public string EnumerationFailureReason { get; set; }

        public List<string> ServicesStoppedBySeb { get; set; }

        public string FirstScanAt { get; set; }

        public string LastScanAt { get; set; }

        public RemoteAccessScanHealth() { }
    }

    /// <summary>
    /// One display adapter entry in RemoteSessionState.VirtualDisplayAdapters; its presence in that
    /// list makes AnySignal true.
    /// </summary>
    public class VirtualDisplayAdapter
    {
        public string Name { get; set; }

        public string PnpDeviceId { get; set; }

        public string Enumerator { get; set; }

        public string ServiceName { get; set; }

        public VirtualDisplayAdapter() { }
    }

    /// <summary>
    /// Counters, samples and notes for environment and pipe scans. Neither list is set up here, so
    /// both may be null.
    /// </summary>
    public class EnvironmentScanHealth
    {
        public string SchemaVersion { get; set; }

        public bool Enabled { get; set; }

        public int DistinctNormalizedNames { get; set; }

        public List<string> InventorySample { get; set; }

        public bool InventorySampleUnchanged { get; set; }

        public List<string> NamesAppearedDuringExam { get; set; }

        public int ScansCompleted { get; set; }

        public int PipesEnumerated { get; set; }

        public string PipeEnumerationFailureReason { get; set; }

        public int PipeOwnerResolutionDenied { get; set; }

        public int PipeFindings { get; set; }

        public bool RunningElevated { get; set; }

        public string ElevationNote { get; set; }

        public string FirstScanAt { get; set; }

        public string LastScanAt { get; set; }

        /// <summary>
        /// Unlike the other Clone methods in these files, this one copies a null list as null
        /// rather than throwing. A non-null list becomes a new list with the same items.
        /// </summary>
        public EnvironmentScanHealth Clone()
        {
            return new EnvironmentScanHealth
            {
                SchemaVersion = SchemaVersion,
                Enabled = Enabled,
                DistinctNormalizedNames = DistinctNormalizedNames,
                InventorySample = InventorySample == null ? null : new List<string>(InventorySample),
                InventorySampleUnchanged = InventorySampleUnchanged,
                NamesAppearedDuringExam = NamesAppearedDuringExam == null ? null : new List<string>(NamesAppearedDuringExam),
                ScansCompleted = ScansCompleted,
                PipesEnumerated = PipesEnumerated,
                PipeEnumerationFailureReason = PipeEnumerationFailureReason,
                PipeOwnerResolutionDenied = PipeOwnerResolutionDenied,
                PipeFindings = PipeFindings,
                RunningElevated = RunningElevated,
                ElevationNote = ElevationNote,
                FirstScanAt = FirstScanAt,
                LastScanAt = LastScanAt
            };
        }
    }
}
