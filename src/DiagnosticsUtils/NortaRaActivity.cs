using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using SebWindowsClient.ConfigurationUtils;

namespace SebWindowsClient.DiagnosticsUtils
{
    public static class NortaRaActivity
    {
        public const string BootstrapProcessName = "nortarabootstrap";
        public const string CheckerProcessName = "nortaracheck";

        private static int startedTotal;
        private static int killedTotal;
        private static int killRefusedTotal;
        private static int eventsRecordedTotal;

        // Bounded event history; the newest entries are kept.
        private const int MaxEvents = 64;
        private static readonly object eventsLock = new object();
        private static readonly List<Event> events = new List<Event>();
        private static int eventVersion;

        private static NortaRaSessionActivity sessionCache;
        private static int sessionCacheVersion = -1;

        // Latest status recorded through RecordAttempt. Null until the first call.
        private static volatile NortaRaStatus lastAttempt;

        // Number of attempts recorded by this process.
        private static int attemptCount;

        // One observed NortaRa process lifecycle event.
        internal sealed class Event
        {
            public DateTime WhenUtc;
            public string ProcessName;
            public int Pid;
            public string Kind; // started | killed | kill-refused
            public string Source; // who detected it
            public string Detail;

            public override string ToString()
            {
                return Kind + " " + ProcessName + (Pid > 0 ? " (pid " + Pid + ")" : "") +
                       " by " + Source + (string.IsNullOrEmpty(Detail) ? "" : ": " + Detail) +
                       " at " + WhenUtc.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z";
            }
        }

        /// <summary>
        /// Recorded outcome of one NortaRa attempt.
        /// </summary>
        public class NortaRaStatus
        {
            public string RunId { get; set; }
            public string Outcome { get; set; }
            public string Status { get; set; }
            public int? ExitCode { get; set; }
            public bool? CheckerListening { get; set; }
            public bool KilledBySeb { get; set; }
            public long? ElapsedMs { get; set; }
            public string FinishedUtc { get; set; }
            public int AttemptCount { get; set; }
        }

        /// <summary>
        /// Returns the latest recorded NortaRa status, or null when none has been recorded.
        /// Readers must not mutate the returned record in place.
        /// </summary>
        public static NortaRaStatus LastAttempt
        {
            get { return lastAttempt; }
        }

        // Records an NortaRa attempt as the latest status, stamped with the current time
        // and a running attempt number.
        public static void RecordAttempt(string runId, string status, string outcome, int? exitCode, bool? checkerListening, bool killedBySeb, long? elapsedMs)
        {
            var record = new NortaRaStatus
            {
                RunId = runId,
                Status = status,
                Outcome = outcome,
                ExitCode = exitCode,
                CheckerListening = checkerListening,
                KilledBySeb = killedBySeb,
                ElapsedMs = elapsedMs,
                FinishedUtc = DateTime.UtcNow.ToString("o"),
                AttemptCount = Interlocked.Increment(ref attemptCount),
            };

            lastAttempt = record;
        }

        public static bool IsNortaRaProcessName(string processNameLower)
        {
            return processNameLower == BootstrapProcessName || processNameLower == CheckerProcessName;
        }

        // Called when an NortaRa process is seen starting.
        public static void RecordStart(string processNameLower, int pid)
        {
            Add("started", processNameLower, pid, "windows", null);
        }

        // Records that SEB killed an NortaRa process, with the source that detected it and
        // an optional detail, and logs a warning.
        public static void RecordKill(string processNameLower, int pid, string source, string detail)
        {
            // Ignore anything that is not an NortaRa process so the summary stays clean.
            if (!IsNortaRaProcessName(processNameLower)) return;
            Add("killed", processNameLower, pid, source, detail);

            Logger.AddWarning("NortaRa: SEB killed " + processNameLower + (pid > 0 ? " (pid " + pid + ")" : "") +
                " via " + source + (string.IsNullOrEmpty(detail) ? "" : " - " + detail),
                null, null, null);
        }

        // Records that SEB deliberately declined to kill an NortaRa process.
        public static void RecordKillRefused(string processNameLower, int pid, string source, string detail)
        {
            Add("kill-refused", processNameLower, pid, source, detail);
        }

        private static void Add(string kind, string processNameLower, int pid, string source, string detail)
        {
            if (!IsNortaRaProcessName(processNameLower)) return;
            try
            {
                lock (eventsLock)
                {
                    events.Add(new Event
                    {
                        WhenUtc = DateTime.UtcNow,
                        ProcessName = processNameLower,
                        Pid = pid,
                        Kind = kind,
                        Source = source,
                        Detail = detail,
                    });
                    if (events.Count > MaxEvents) events.RemoveRange(0, events.Count - MaxEvents);
                    eventsRecordedTotal++;
                    if (string.Equals(kind, "started", StringComparison.Ordinal)) startedTotal++;
                    else if (string.Equals(kind, "killed", StringComparison.Ordinal)) killedTotal++;
                    else if (string.Equals(kind, "kill-refused", StringComparison.Ordinal)) killRefusedTotal++;
                    eventVersion++;
                }
            }
            catch
            {
                // Recording is best-effort.
            }
        }

        /// <summary>
        /// True when SEB recorded an NortaRa helper being killed at or after the given time.
        /// </summary>
        public static bool WasKilledSince(DateTime sinceUtc)
        {
            lock (eventsLock)
            {
                return events.Any(e => e.Kind == "killed" && e.WhenUtc >= sinceUtc);
            }
        }

        /// <summary>
        /// Compact one-line detail of every non-start NortaRa event since the given time,
        /// or null when there is none.
        /// </summary>
        public static string DescribeSince(DateTime sinceUtc)
        {
            List<Event> recent;
            lock (eventsLock)
            {
                recent = events.Where(e => e.WhenUtc >= sinceUtc && e.Kind != "started").ToList();
            }
            if (recent.Count == 0) return null;
            return string.Join("; ", recent.Select(e => e.ToString()));
        }

        // Per-session NortaRa activity: counts plus a detail string built from the retained
        // events (at most MaxEvents).
        public class NortaRaSessionActivity
        {
            public int StartedCount { get; set; }
            public int KilledCount { get; set; }
            public int KillRefusedCount { get; set; }
            public string FirstEventUtc { get; set; }
            public string LastEventUtc { get; set; }
            public bool SummaryTruncated { get; set; }
            public string Summary { get; set; }
        }

        public static NortaRaSessionActivity SnapshotSession()
        {
            try
            {
                lock (eventsLock)
                {
                    if (eventsRecordedTotal == 0) return null;

                    if (sessionCache != null && sessionCacheVersion == eventVersion) return sessionCache;

                    // Totals track every event recorded, MaxEvents caps only the detail
                    // string. SummaryTruncated flags a session where they diverge, i.e. where
                    // older events are no longer in the summary.
                    sessionCache = new NortaRaSessionActivity
                    {
                        StartedCount = startedTotal,
                        KilledCount = killedTotal,
                        KillRefusedCount = killRefusedTotal,
                        SummaryTruncated = eventsRecordedTotal > events.Count,
                        FirstEventUtc = events.Count > 0 ? events[0].WhenUtc.ToString("o", CultureInfo.InvariantCulture) : null,
                        LastEventUtc = events.Count > 0 ? events[events.Count - 1].WhenUtc.ToString("o", CultureInfo.InvariantCulture) : null,
                        Summary = events.Count == 0 ? null : string.Join("; ", events.Select(e => e.ToString())),
                    };

                    sessionCacheVersion = eventVersion;
                    return sessionCache;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
