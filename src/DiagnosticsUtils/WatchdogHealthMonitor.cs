using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Watches the ticks of SEB's watchdogs, so that a watchdog whose ticks stop does not look like a
    /// quiet machine. A tick that starts more than twice its interval after the previous one ended
    /// (starved or stuck), and a tick that runs longer than its interval, are logged as warnings.
    /// A pause is a designed state, not a fault: it is logged with its reason and never reported as a stall.
    /// </summary>
    internal static class WatchdogHealthMonitor
    {
        private class State
        {
            public double IntervalMs;
            public long LastStartMs = -1;
            public long LastEndMs = -1;
            public bool Paused;
        }

        // Monotonic, so a clock change is not taken for a stall.
        private static readonly Stopwatch Uptime = Stopwatch.StartNew();
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, State> States = new Dictionary<string, State>(StringComparer.Ordinal);

        private static State StateOf(string watchdog)
        {
            State state;
            if (!States.TryGetValue(watchdog, out state))
            {
                state = new State();
                States[watchdog] = state;
            }
            return state;
        }

        internal static void ReportTickStart(string watchdog, double intervalMs)
        {
            long now = Uptime.ElapsedMilliseconds;
            long gapMs = -1;
            lock (Gate)
            {
                State state = StateOf(watchdog);
                state.IntervalMs = intervalMs;
                if (!state.Paused && state.LastEndMs >= 0 && now - state.LastEndMs > 2 * intervalMs)
                {
                    gapMs = now - state.LastEndMs;
                }
                state.LastStartMs = now;
            }
            if (gapMs >= 0)
            {
                Logger.AddWarning(string.Format(
                    "{0}: tick started {1} ms after the previous one ended, more than twice its interval of {2} ms - the watchdog was starved or stuck.",
                    watchdog, gapMs, intervalMs));
            }
        }

        internal static void ReportTickEnd(string watchdog)
        {
            long now = Uptime.ElapsedMilliseconds;
            long runMs = -1;
            double intervalMs;
            lock (Gate)
            {
                State state = StateOf(watchdog);
                intervalMs = state.IntervalMs;
                if (state.LastStartMs >= 0 && now - state.LastStartMs > intervalMs)
                {
                    runMs = now - state.LastStartMs;
                }
                state.LastEndMs = now;
            }
            if (runMs >= 0)
            {
                Logger.AddWarning(string.Format(
                    "{0}: tick ran {1} ms, longer than its interval of {2} ms.", watchdog, runMs, intervalMs));
            }
        }

        internal static void ReportPaused(string watchdog, string reason)
        {
            lock (Gate)
            {
                StateOf(watchdog).Paused = true;
            }
            Logger.AddInformation(watchdog + " paused: " + reason);
        }

        internal static void ReportResumed(string watchdog)
        {
            lock (Gate)
            {
                State state = StateOf(watchdog);
                state.Paused = false;
                // The gap starts afresh, so the pause is never reported as a stall.
                state.LastEndMs = Uptime.ElapsedMilliseconds;
            }
        }
    }
}
