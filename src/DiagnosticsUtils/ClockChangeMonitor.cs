using System;
using System.Diagnostics;
using SebWindowsClient.ConfigurationUtils;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Detects and records discontinuous jumps in the system clock during a session.
    ///
    /// <para>A jump is measured by comparing the wall clock against a monotonic
    /// <c>Stopwatch</c> baseline. <see cref="RecordClockChange()"/> is the entry point for the
    /// system's time-changed notification; <see cref="Reconcile"/> performs the same comparison
    /// on demand without such a notification.</para>
    ///
    /// <para>This helper does NOT correct the jump itself; it only counts and logs it.</para>
    /// </summary>
    internal static class ClockChangeMonitor
    {
        private static readonly object Gate = new object();

        // Monotonic baseline. Accessed only under Gate.
        private static Stopwatch _monotonic;

        // Wall-clock baseline (UTC) anchored at the same instant the stopwatch started.
        // We compute expected wall time as _baselineUtc + _monotonic.Elapsed. If the actual
        // DateTime.UtcNow differs by at least ReportableJumpSeconds, the clock jumped.
        private static DateTime _baselineUtc;

        // Number of reportable jumps observed this session.
        private static int _changeCount;

        // Largest absolute jump observed during this session, in seconds (signed).
        private static double _largestJumpSeconds;

        // Net cumulative skew (sum of jump deltas). Lets operators tell "the clock stepped once
        // and stayed" apart from several jumps that cancel each other out.
        private static double _netSkewSeconds;

        // Smaller than this and we treat it as scheduling jitter, not a clock step.
        private const double ReportableJumpSeconds = 5.0;


        /// <summary>
        /// Number of reportable clock jumps observed this session. 0 = stable host clock.
        /// </summary>
        internal static int ClockChangeCount
        {
            get
            {
                lock (Gate)
                {
                    return _changeCount;
                }
            }
        }

        /// <summary>
        /// Largest absolute jump in seconds observed this session. Signed: a backward
        /// jump yields a negative value.
        /// </summary>
        internal static double LargestClockJumpSeconds
        {
            get
            {
                lock (Gate)
                {
                    return Math.Round(_largestJumpSeconds, 3);
                }
            }
        }

        /// <summary>
        /// Cumulative wall-clock skew in seconds, summed over all reportable jumps
        /// (positive = clock moved ahead).
        /// </summary>
        internal static double NetClockSkewSeconds
        {
            get
            {
                lock (Gate)
                {
                    return Math.Round(_netSkewSeconds, 3);
                }
            }
        }
        /// <summary>
        /// Start the monitor. Idempotent: later calls keep the existing baseline.
        /// Captures the baseline at the moment of first call.
        /// </summary>
        internal static void Start()
        {
            lock (Gate)
            {
                if (_monotonic != null) return;
                _baselineUtc = DateTime.UtcNow;
                _monotonic = Stopwatch.StartNew();
            }
        }
        /// <summary>
        /// Reconcile the wall clock against the monotonic baseline by measuring
        /// <c>observedUtc - expectedUtc</c>. Called from anywhere that wants to confirm
        /// the wall clock is consistent.
        /// </summary>
        internal static void Reconcile()
        {
            RecordClockChange(windowsToldUs: false);
        }
        /// <summary>Called by the TimeChanged handler. Logs and updates counters.</summary>
        internal static void RecordClockChange()
        {
            RecordClockChange(windowsToldUs: true);
        }
        private static void RecordClockChange(bool windowsToldUs)
        {
            double jumpSeconds;
            int n;

            lock (Gate)
            {
                if (_monotonic == null)
                {
                    // Called before Start(): take the baseline now and return; there is
                    // nothing to measure a jump against.
                    Start();
                    try
                    {
                        if (windowsToldUs)
                        {
                            Logger.AddWarning(
                                "System clock changed, but SEB had no monotonic baseline to measure the jump against. " +
                                "Baseline taken now.",
                                null, null, null);
                        }
                    }
                    catch
                    {
                        // Logging failure must not interrupt the caller.
                    }
                    return;
                }

                // Compute expected wall time using the monotonic baseline. The difference between
                // what the wall clock says and what the baseline predicts is the step. Reading
                // expected BEFORE re-baselining is what makes this robust against repeated events.
                DateTime expectedUtc = _baselineUtc + _monotonic.Elapsed;
                jumpSeconds = (DateTime.UtcNow - expectedUtc).TotalSeconds;

                // Re-baseline so the next jump is measured from here, not from a moment which is already stale.
                _baselineUtc = DateTime.UtcNow;
                _monotonic.Restart();

                // Sub-threshold deltas are scheduling jitter or small time-sync corrections.
                if (Math.Abs(jumpSeconds) < ReportableJumpSeconds)
                {
                    if (windowsToldUs)
                    {
                        Logger.AddInformation(
                            string.Format(
                                "System clock adjusted by {0:+0.000;-0.000} s - within normal time-sync range.",
                                jumpSeconds),
                            null, null, null);
                    }
                    return;
                }

                _changeCount++;
                _netSkewSeconds += jumpSeconds;
                if (Math.Abs(jumpSeconds) > Math.Abs(_largestJumpSeconds))
                    _largestJumpSeconds = jumpSeconds;
                n = _changeCount;
            }

            // Log outside the lock.
            try
            {
                Logger.AddWarning(
                    string.Format(
                        "System clock jumped by {0:+0.000;-0.000} s ({1}) - change #{2} this session. Every wall-clock threshold in SEB just moved by that much. " +
                        "A jump close to a whole timezone offset usually means the machine dual-boots an OS that keeps the hardware clock in UTC.",
                        jumpSeconds, DescribeJump(jumpSeconds), n),
                    null, null, null);
            }
            catch
            {
                // Logging failure must not interrupt the caller.
            }
        }
        private static string DescribeJump(double seconds)
        {
            double magnitude = Math.Abs(seconds);
            if (magnitude < 90.0)
            {
                return string.Format("{0:0} seconds", magnitude);
            }
            if (magnitude < 5400.0)
            {
                return string.Format("{0:0.0} minutes", magnitude / 60.0);
            }
            return string.Format("{0:0.00} hours", magnitude / 3600.0);
        }
    }
}
