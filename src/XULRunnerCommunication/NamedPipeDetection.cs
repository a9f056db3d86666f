/*
 * Describes one named pipe finding: its normalized name, score and signals, what is known of the
 * pipe's owning process, whether the result is degraded or actionable, how often and when it was
 * seen, and a verdict. Clone makes a copy whose Signals list is a separate list, so adding to one
 * object's signals does not change the other. The other members are strings and value types, which
 * are copied as they are.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class NamedPipeDetection
    {
        public string NormalizedName { get; set; }

        public int Score { get; set; }

        public int IndependentSignals { get; set; }

        public List<string> Signals { get; set; }

        public int OwnerPid { get; set; }

        public string OwnerResolution { get; set; }

        public string OwnerImagePath { get; set; }

        public string OwnerSigner { get; set; }

        public string OwnerTrustClass { get; set; }

        public bool OwnerInUserWritableLocation { get; set; }

        public bool Degraded { get; set; }

        public string DegradedReason { get; set; }

        public bool Actionable { get; set; }

        public int NoOfObservations { get; set; }

        public string FirstSeenAt { get; set; }

        public string LastSeenAt { get; set; }

        public string Verdict { get; set; }

        public string VerdictReason { get; set; }

        /// <summary>
        /// Signals starts as an empty list rather than null, so Clone can copy it without a null
        /// check. OwnerPid starts at -1, which is its value until an owner is set.
        /// </summary>
        public NamedPipeDetection()
        {
            Signals = new List<string>();
            OwnerPid = -1;
        }

        /// <summary>
        /// Clone expects Signals to be non-null. Setting it to null after construction makes new
        /// List&lt;string&gt;(Signals) throw.
        /// </summary>
        public NamedPipeDetection Clone()
        {
            return new NamedPipeDetection
            {
                NormalizedName = NormalizedName,
                Score = Score,
                IndependentSignals = IndependentSignals,
                Signals = new List<string>(Signals),
                OwnerPid = OwnerPid,
                OwnerResolution = OwnerResolution,
                OwnerImagePath = OwnerImagePath,
                OwnerSigner = OwnerSigner,
                OwnerTrustClass = OwnerTrustClass,
                OwnerInUserWritableLocation = OwnerInUserWritableLocation,
                Degraded = Degraded,
                DegradedReason = DegradedReason,
                Actionable = Actionable,
                NoOfObservations = NoOfObservations,
                FirstSeenAt = FirstSeenAt,
                LastSeenAt = LastSeenAt,
                Verdict = Verdict,
                VerdictReason = VerdictReason
            };
        }
    }
}
