/*
 * Records the state of self-integrity checks: whether they are enabled, elevation, how many checks
 * ran and when, a verdict, and a nested debugger attach record. SelfIntegrityStatus.Clone calls
 * DebuggerAttachDetection.Clone, so a copy shares neither the nested object nor its Evidence list
 * with the original.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class SelfIntegrityStatus
    {
        public string SchemaVersion { get; set; }

        public bool Enabled { get; set; }

        public bool Elevated { get; set; }

        public string ElevationNote { get; set; }

        public int ChecksCompleted { get; set; }

        public string FirstCheckedAt { get; set; }

        public string LastCheckedAt { get; set; }

        public string Verdict { get; set; }

        public string VerdictReason { get; set; }

        /// <summary>
        /// May be null; Clone keeps it null instead of making an empty record.
        /// </summary>
        public DebuggerAttachDetection debugger { get; set; }

        /// <summary>
        /// Scalar and string members are copied as they are. Only the debugger record needs a deep
        /// copy, and it is null-checked first.
        /// </summary>
        public SelfIntegrityStatus Clone()
        {
            return new SelfIntegrityStatus
            {
                SchemaVersion = SchemaVersion,
                Enabled = Enabled,
                Elevated = Elevated,
                ElevationNote = ElevationNote,
                ChecksCompleted = ChecksCompleted,
                FirstCheckedAt = FirstCheckedAt,
                LastCheckedAt = LastCheckedAt,
                Verdict = Verdict,
                VerdictReason = VerdictReason,
                debugger = debugger == null ? null : debugger.Clone()
            };
        }
    }

    /// <summary>
    /// Holds one debugger check's result: a Detected flag, individual indicator flags, whether the
    /// kernel view is treated as authoritative, total and consecutive detection counts, evidence
    /// text, detection times and a reason for not checking.
    /// </summary>
    public class DebuggerAttachDetection
    {
        public bool Detected { get; set; }

        public bool ManagedDebuggerAttached { get; set; }

        public bool PebBeingDebugged { get; set; }

        public bool RemoteDebuggerPresent { get; set; }

        public bool DebugPortSet { get; set; }

        public bool DebugObjectPresent { get; set; }

        public bool DebugFlagsCleared { get; set; }

        public bool PebDisagreesWithKernel { get; set; }

        public bool KernelAuthoritative { get; set; }

        public int NoOfTimesDetected { get; set; }

        public int NoOfConsecutiveDetections { get; set; }

        public int NoOfConsecutiveKernelDetections { get; set; }

        public List<string> Evidence { get; set; }

        public string FirstDetectedAt { get; set; }

        public string LastDetectedAt { get; set; }

        public string NotCheckedReason { get; set; }

        /// <summary>
        /// Evidence starts empty so Clone's list copy does not throw on a new object.
        /// </summary>
        public DebuggerAttachDetection() { Evidence = new List<string>(); }

        /// <summary>
        /// Evidence is copied into a new list; setting it to null beforehand makes this throw. The
        /// consecutive counters are copied as they are.
        /// </summary>
        public DebuggerAttachDetection Clone()
        {
            return new DebuggerAttachDetection
            {
                Detected = Detected,
                ManagedDebuggerAttached = ManagedDebuggerAttached,
                PebBeingDebugged = PebBeingDebugged,
                RemoteDebuggerPresent = RemoteDebuggerPresent,
                DebugPortSet = DebugPortSet,
                DebugObjectPresent = DebugObjectPresent,
                DebugFlagsCleared = DebugFlagsCleared,
                PebDisagreesWithKernel = PebDisagreesWithKernel,
                KernelAuthoritative = KernelAuthoritative,
                NoOfTimesDetected = NoOfTimesDetected,
                NoOfConsecutiveDetections = NoOfConsecutiveDetections,
                NoOfConsecutiveKernelDetections = NoOfConsecutiveKernelDetections,
                Evidence = new List<string>(Evidence),
                FirstDetectedAt = FirstDetectedAt,
                LastDetectedAt = LastDetectedAt,
                NotCheckedReason = NotCheckedReason
            };
        }
    }
}
