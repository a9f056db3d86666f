/*
 * Four data records about processes. SuspiciousProcess holds trust facts, evidence, observation
 * and start counts, network activity totals, a verdict and termination counts.
 * RepeatedlyStartedProcess tracks how often one image was started. NotAbleToKillProcess tracks
 * failed kill attempts, background retries and suppressed prompts. Each has a Clone; only
 * SuspiciousProcess has a list, which Clone copies into a new list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class SuspiciousProcess
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public string TrustClass { get; set; }

        public string Signer { get; set; }

        public bool InUserWritableLocation { get; set; }

        public List<string> Evidence { get; set; }

        public int NoOfObservations { get; set; }

        public string FirstSeenAt { get; set; }

        public string LastSeenAt { get; set; }

        public int NoOfTimesStarted { get; set; }

        public long NetworkBytesTotal { get; set; }

        public int NetworkActiveIntervals { get; set; }

        public int NetworkActivitySpanSeconds { get; set; }

        public string Verdict { get; set; }

        public string VerdictReason { get; set; }

        public int NoOfTimesTerminated { get; set; }

        public int NoOfTimesTerminationFailed { get; set; }

        /// <summary>
        /// Evidence starts empty and Verdict starts as "report-only", so a record that nobody has
        /// judged still carries that verdict instead of null.
        /// </summary>
        public SuspiciousProcess()
        {
            Evidence = new List<string>();
            Verdict = "report-only";
        }

        /// <summary>
        /// Evidence becomes a separate list; a null Evidence set after construction makes new
        /// List&lt;string&gt;(Evidence) throw. NetworkBytesTotal is a long and is copied as one.
        /// </summary>
        public SuspiciousProcess Clone()
        {
            return new SuspiciousProcess
            {
                ProcessName = ProcessName,
                FullPath = FullPath,
                TrustClass = TrustClass,
                Signer = Signer,
                InUserWritableLocation = InUserWritableLocation,
                Evidence = new List<string>(Evidence),
                NoOfObservations = NoOfObservations,
                FirstSeenAt = FirstSeenAt,
                LastSeenAt = LastSeenAt,
                NoOfTimesStarted = NoOfTimesStarted,
                NetworkBytesTotal = NetworkBytesTotal,
                NetworkActiveIntervals = NetworkActiveIntervals,
                NetworkActivitySpanSeconds = NetworkActivitySpanSeconds,
                Verdict = Verdict,
                VerdictReason = VerdictReason,
                NoOfTimesTerminated = NoOfTimesTerminated,
                NoOfTimesTerminationFailed = NoOfTimesTerminationFailed
            };
        }
    }

    /// <summary>
    /// Start count and times for one process image. ImageUnreadable records that the path could not
    /// be read, in which case FullPath may be empty.
    /// </summary>
    public class RepeatedlyStartedProcess
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public int NoOfTimesStarted { get; set; }

        public string TrustClass { get; set; }

        public string Signer { get; set; }

        public bool ImageUnreadable { get; set; }

        public string FirstStartedAt { get; set; }

        public string LastStartedAt { get; set; }

        /// <summary>
        /// Every member is a string, int or bool, so this member-by-member copy shares no mutable
        /// state with the original.
        /// </summary>
        public RepeatedlyStartedProcess Clone()
        {
            return new RepeatedlyStartedProcess
            {
                ProcessName = ProcessName,
                FullPath = FullPath,
                NoOfTimesStarted = NoOfTimesStarted,
                TrustClass = TrustClass,
                Signer = Signer,
                ImageUnreadable = ImageUnreadable,
                FirstStartedAt = FirstStartedAt,
                LastStartedAt = LastStartedAt
            };
        }
    }

    /// <summary>
    /// Kill failure record for one process: attempt count and reason, whether retrying stopped
    /// (GaveUp), background retry count and time, suppressed prompts, and whether it was still
    /// running.
    /// </summary>
    public class NotAbleToKillProcess
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public int NoOfAttempts { get; set; }

        public string Reason { get; set; }

        public bool GaveUp { get; set; }

        public string FirstFailedAt { get; set; }

        public string LastFailedAt { get; set; }

        public int BackgroundRetryAttempts { get; set; }

        public string LastBackgroundRetryAt { get; set; }

        public int PromptsSuppressed { get; set; }

        public bool StillRunning { get; set; }

        /// <summary>
        /// A plain member-by-member copy; no member here is a reference type other than string, so
        /// the copy is independent.
        /// </summary>
        public NotAbleToKillProcess Clone()
        {
            return new NotAbleToKillProcess
            {
                ProcessName = ProcessName,
                FullPath = FullPath,
                NoOfAttempts = NoOfAttempts,
                Reason = Reason,
                GaveUp = GaveUp,
                FirstFailedAt = FirstFailedAt,
                LastFailedAt = LastFailedAt,
                BackgroundRetryAttempts = BackgroundRetryAttempts,
                LastBackgroundRetryAt = LastBackgroundRetryAt,
                PromptsSuppressed = PromptsSuppressed,
                StillRunning = StillRunning
            };
        }
    }
}
