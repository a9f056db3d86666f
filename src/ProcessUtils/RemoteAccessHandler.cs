/*
 * Runs RemoteAccessDetector.Scan on a one-shot timer that re-arms itself after each tick, so one
 * watchdog's scans never overlap and each starts a full interval after the previous ended.
 * RemoteAccessHandler keeps at most one watchdog and reports each start, pause and tick to
 * WatchdogHealthMonitor.
 */
using System;
using System.Timers;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    internal class RemoteAccessWatchDog
    {
        private readonly Timer remoteAccessTimer;
        /// <summary>
        /// Set before the timer is disabled, so an Elapsed already queued on another thread returns
        /// without scanning.
        /// </summary>
        private volatile bool stopped;

        internal RemoteAccessWatchDog()
        {
            // Never scan more often than every 10 seconds.
            int seconds = SEBSettings.remoteAccessScanIntervalSeconds;
            // For example, a configured 5 becomes 10, giving an Interval of 10000 ms; the setting
            // is read only here.
            if (seconds < 10)
            {
                seconds = 10;
            }
            // With AutoReset off the timer fires once, and the handler re-arms it.
            remoteAccessTimer = new Timer { Interval = seconds * 1000, AutoReset = false, Enabled = false };
        }

        internal void StartWatchDog()
        {
            stopped = false;
            // Removing first keeps a repeated start from subscribing the handler twice.
            remoteAccessTimer.Elapsed -= RemoteAccessTimer_Elapsed;
            remoteAccessTimer.Elapsed += RemoteAccessTimer_Elapsed;
            remoteAccessTimer.Enabled = true;
        }

        internal void StopWatchDog()
        {
            stopped = true;
            remoteAccessTimer.Enabled = false;
            remoteAccessTimer.Elapsed -= RemoteAccessTimer_Elapsed;
        }

        internal void Dispose()
        {
            try
            {
                remoteAccessTimer.Dispose();
            }
            catch
            {
            }
        }

        private void RemoteAccessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (stopped)
            {
                return;
            }
            try
            {
                WatchdogHealthMonitor.ReportTickStart("RemoteAccessWatchDog", remoteAccessTimer.Interval);
                RemoteAccessDetector.Scan();
            }
            catch (Exception ex)
            {
                Logger.AddError("Remote-access tick failed", null, ex);
            }
            finally
            {
                // Re-arm on normal AND exceptional completion, or one throw kills remote-access detection
                // for the rest of the session.
                WatchdogHealthMonitor.ReportTickEnd("RemoteAccessWatchDog");
                // A stop that arrived during the scan leaves the timer off.
                if (!stopped)
                {
                    remoteAccessTimer.Enabled = true;
                }
            }
        }
    }

    internal static class RemoteAccessHandler
    {
        /// <summary>
        /// Serialises enabling and disabling, so concurrent calls cannot each create a watchdog.
        /// </summary>
        private static readonly object StartStopLock = new object();
        private static RemoteAccessWatchDog watchDog;

        internal static void EnableRemoteAccessWatchDog()
        {
            lock (StartStopLock)
            {
                if (watchDog != null)
                {
                    // Never leave two timers armed.
                    watchDog.StopWatchDog();
                    watchDog.Dispose();
                }
                // A new watchdog re-reads the scan-interval setting, so re-enabling picks up a
                // changed interval.
                watchDog = new RemoteAccessWatchDog();
                watchDog.StartWatchDog();
                WatchdogHealthMonitor.ReportResumed("RemoteAccessWatchDog");
            }
        }

        internal static void DisableRemoteAccessWatchDog()
        {
            lock (StartStopLock)
            {
                if (watchDog == null)
                {
                    return;
                }
                // Stopping the watcher is a designed state, not a fault.
                WatchdogHealthMonitor.ReportPaused("RemoteAccessWatchDog", "watcher stopped by SEB");
                watchDog.StopWatchDog();
                watchDog.Dispose();
                watchDog = null;
            }
        }
    }
}
