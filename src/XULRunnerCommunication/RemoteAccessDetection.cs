/*
 * Describes one remote access finding for a process or service. It holds file and signer facts,
 * listening endpoints, capabilities, a score with its signals, degraded and actionable flags,
 * allow-list suppression, counts and times of observation, and a verdict. Clone gives a copy with
 * its own ListeningEndpoints, Capabilities and Signals lists, so changes to the copy's lists do
 * not reach the original.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class RemoteAccessDetection
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public string ProductName { get; set; }

        public string CompanyName { get; set; }

        public string Signer { get; set; }

        public string TrustClass { get; set; }

        public List<string> ListeningEndpoints { get; set; }

        public List<string> Capabilities { get; set; }

        public int Score { get; set; }

        public int IndependentSignals { get; set; }

        public List<string> Signals { get; set; }

        public bool Degraded { get; set; }

        public string DegradedReason { get; set; }

        public bool Actionable { get; set; }

        public bool SuppressedByAllowList { get; set; }

        public int ProcessId { get; set; }

        public string ServiceName { get; set; }

        public int NoOfObservations { get; set; }

        public string FirstSeenAt { get; set; }

        public string LastSeenAt { get; set; }

        public string Verdict { get; set; }

        public string VerdictReason { get; set; }

        /// <summary>
        /// All three lists start empty, so Clone and callers can use them without null checks.
        /// ProcessId starts at -1, which is its value until a process id is set.
        /// </summary>
        public RemoteAccessDetection()
        {
            ListeningEndpoints = new List<string>();
            Capabilities = new List<string>();
            Signals = new List<string>();
            ProcessId = -1;
        }

        /// <summary>
        /// Each of the three lists is copied with new List&lt;string&gt;(...), which throws if the
        /// list was set to null after construction. ServiceName and ProcessId are copied as they
        /// are, so a finding made from a service keeps both.
        /// </summary>
        public RemoteAccessDetection Clone()
        {
            return new RemoteAccessDetection
            {
                ProcessName = ProcessName,
                FullPath = FullPath,
                ProductName = ProductName,
                CompanyName = CompanyName,
                Signer = Signer,
                TrustClass = TrustClass,
                ListeningEndpoints = new List<string>(ListeningEndpoints),
                Capabilities = new List<string>(Capabilities),
                Score = Score,
                IndependentSignals = IndependentSignals,
                Signals = new List<string>(Signals),
                Degraded = Degraded,
                DegradedReason = DegradedReason,
                Actionable = Actionable,
                SuppressedByAllowList = SuppressedByAllowList,
                ProcessId = ProcessId,
                ServiceName = ServiceName,
                NoOfObservations = NoOfObservations,
                FirstSeenAt = FirstSeenAt,
                LastSeenAt = LastSeenAt,
                Verdict = Verdict,
                VerdictReason = VerdictReason
            };
        }
    }
}
