using System;
using System.Diagnostics;
using System.Threading;
using SebWindowsClient.ConfigurationUtils;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Counts duplicate <c>seb://</c> launch attempts: a candidate opening an exam that is
    /// already running (e.g. clicking the exam link twice). It decides whether the
    /// "already running" notice is shown, with a short cooldown so a double invocation
    /// does not produce two notices.
    ///
    /// <para>Suppressed duplicates are counted too: a second click that is deliberately
    /// swallowed (inside the notice cooldown) is still a second click.</para>
    /// </summary>
    internal static class DuplicateLaunchMonitor
    {
        // Monotonic clock for the notice cooldown decision (DateTime is not monotonic;
        // a clock change would otherwise inflate or shorten the window).
        private static readonly Stopwatch Uptime = Stopwatch.StartNew();

        // Repeat notices for the SAME seb:// argument inside this window are suppressed (counted,
        // not shown).
        private const int NoticeCooldownSeconds = 120;

        // Guards the counters and the cooldown state (_lastNoticeAtMs, _lastNoticeArg).
        private static readonly object Gate = new object();

        private static int _attempts;
        private static int _suppressed;
        private static long _lastNoticeAtMs = -1; // -1: no notice yet
        private static string _lastNoticeArg;

        /// <summary>Duplicate launches this session, including ones shown as no notice.</summary>
        internal static int AttemptCount
        {
            get { return Volatile.Read(ref _attempts); }
        }

        /// <summary>The subset of <see cref="AttemptCount"/> that never produced a notice.</summary>
        internal static int SuppressedNoticeCount
        {
            get { return Volatile.Read(ref _suppressed); }
        }

        /// <summary>
        /// Records a duplicate launch whose notice could not be shown: there was no window
        /// to show it on, or a notice was already on screen. The attempt is still counted;
        /// the notice cooldown is deliberately NOT touched, or one undeliverable click
        /// would stop the next genuine one from being shown.
        /// </summary>
        internal static void CountUndeliverable()
        {
            lock (Gate)
            {
                _attempts++;
                _suppressed++;
                Logger.AddInformation(
                    string.Format("Duplicate SEB launch #{0} could not be shown (no window to show it on, or a notice is already up). Counted, cooldown untouched. Suppressed so far: {1}.",
                                  _attempts, _suppressed),
                    null, null, null);
            }
        }

        /// <summary>
        /// Records one duplicate launch attempt and decides whether the candidate should be shown
        /// the "already running" notice.
        /// </summary>
        /// <returns>True when a notice should be shown; false when this repeat was suppressed
        /// (still counted, just not shown).</returns>
        internal static bool ShouldShowNotice(string sebArg)
        {
            lock (Gate)
            {
                _attempts++;
                long now = Uptime.ElapsedMilliseconds;
                bool repeat = string.Equals(_lastNoticeArg, sebArg, StringComparison.OrdinalIgnoreCase);
                bool recent = _lastNoticeAtMs >= 0 && now - _lastNoticeAtMs < NoticeCooldownSeconds * 1000L;

                if (repeat && recent)
                {
                    _suppressed++;
                    Logger.AddInformation(
                        string.Format("Duplicate SEB launch #{0} suppressed - the candidate was already notified {1}s ago. Counted for the exam server, not shown. Suppressed so far: {2}.",
                                      _attempts, (now - _lastNoticeAtMs) / 1000L, _suppressed),
                        null, null, null);
                    return false;
                }

                _lastNoticeArg = sebArg;
                _lastNoticeAtMs = now;
                Logger.AddInformation(
                    string.Format("Duplicate SEB launch #{0} - showing the already-running notice to the candidate.",
                                  _attempts),
                    null, null, null);
                return true;
            }
        }
    }
}
