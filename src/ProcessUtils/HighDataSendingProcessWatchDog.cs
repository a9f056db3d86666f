/*
 * Runs a one-shot timer that re-arms itself after each tick, so ticks never overlap and each one
 * starts an interval after the previous one ended. A tick swaps the per-process sent and received
 * byte counters to zero under SustainableConnectionWatchDog.counterLock. Then, outside the lock,
 * it passes each non-zero count to SuspiciousProcessMonitor.RecordNetworkActivity and adds sent
 * bytes to a running total. Nothing ticks until StartWatchDog attaches the handler and enables the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// Reads the bytes that SustainableConnectionWatchDog's traffic trace counts per process: every
    /// traceDataCheckSeconds it takes the counts since the previous tick, hands them to the
    /// suspicious-process monitor and reports, once, each process whose sent total reaches
    /// suspiciousProcessDataTransferMinimumDataLimit.
    /// </summary>
    internal class HighDataSendingProcessWatchDog
    {
        private class Count
        {
            public string ProcessName;
            /// <summary>
            /// -1 when the pid map has no entry for the name.
            /// </summary>
            public int ProcessId;
            public long Bytes;
        }

        private readonly Timer highDataTimer;
        /// <summary>
        /// Volatile because the timer's thread reads it while StartWatchDog and StopWatchDog may
        /// write it from another thread.
        /// </summary>
        private volatile bool stopped;

        internal HighDataSendingProcessWatchDog()
        {
            int seconds = SEBSettings.traceDataCheckSeconds;
            if (seconds < 1)
            {
                seconds = 1;
            }
            highDataTimer = new Timer { Interval = seconds * 1000, AutoReset = false, Enabled = false };
        }

        internal void StartWatchDog()
        {
            stopped = false;
            // Removing the handler before adding it keeps a repeated StartWatchDog from attaching
            // it twice.
            highDataTimer.Elapsed -= HighDataTimer_Elapsed;
            highDataTimer.Elapsed += HighDataTimer_Elapsed;
            highDataTimer.Enabled = true;
        }

        /// <summary>
        /// A tick already running still finishes, but its finally sees stopped and does not re-arm
        /// the timer.
        /// </summary>
        internal void StopWatchDog()
        {
            stopped = true;
            highDataTimer.Enabled = false;
            highDataTimer.Elapsed -= HighDataTimer_Elapsed;
        }

        private void HighDataTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (stopped)
            {
                return;
            }
            try
            {
                CheckDataTransferred();
            }
            catch (Exception ex)
            {
                Logger.AddError("High-data tick failed", null, ex);
            }
            finally
            {
                if (!stopped)
                {
                    highDataTimer.Enabled = true;
                }
            }
        }

        /// <summary>One tick: takes the counts since the previous tick and acts on each non-zero one.</summary>
        internal void CheckDataTransferred()
        {
            List<Count> sent;
            List<Count> received;
            // Reading and zeroing under one lock means bytes that another holder of counterLock
            // adds land either in this tick or the next, never lost between the read and the
            // reset.
            lock (SustainableConnectionWatchDog.counterLock)
            {
                sent = TakeCounts(SEBSettings.sentDataByProcessName, SEBSettings.sentDataByProcessIdAndName);
                received = TakeCounts(SEBSettings.receivedDataByProcessName, SEBSettings.receivedDataByProcessIdAndName);
            }
            Logger.AddVerbose(string.Format(
                "High-data check: {0} process(es) sent and {1} received data since the previous check.", sent.Count, received.Count));

            foreach (Count count in sent)
            {
                RecordNetworkActivity(count, "sent");
                long limit = SEBSettings.suspiciousProcessDataTransferMinimumDataLimit;
                long total = SEBSettings.recentSentDataByProcessName.AddOrUpdate(count.ProcessName, count.Bytes, (name, bytes) => bytes + count.Bytes);
                // Only the tick that crosses the limit reports. With a limit of 5242880, a prior
                // total of 5000000 and 300000 new bytes, the new total of 5300000 reaches the
                // limit and 5000000 did not, so it reports. A later 100000 gives 5400000, but the
                // prior 5300000 already reached the limit, so nothing is reported.
                if (total >= limit && total - count.Bytes < limit)
                {
                    ReportHighDataSender(count.ProcessName, total);
                }
            }
            // Received bytes are recorded but kept in no running total and never reported.
            foreach (Count count in received)
            {
                RecordNetworkActivity(count, "received");
            }
        }

        /// <summary>Each non-zero count, which is set back to 0. Caller holds counterLock.</summary>
        private static List<Count> TakeCounts(Dictionary<string, long> bytesByName, Dictionary<string, int> pidByName)
        {
            var counts = new List<Count>();
            // ToList copies the keys, because writing a value while enumerating the dictionary's
            // own key collection throws.
            foreach (string name in bytesByName.Keys.ToList())
            {
                long bytes = bytesByName[name];
                if (bytes == 0)
                {
                    continue;
                }
                int pid;
                if (!pidByName.TryGetValue(name, out pid))
                {
                    pid = -1;
                }
                counts.Add(new Count { ProcessName = name, ProcessId = pid, Bytes = bytes });
                // Zeroed rather than removed, so the name stays in the dictionary and later ticks
                // skip it while it remains 0.
                bytesByName[name] = 0;
            }
            return counts;
        }

        private static void RecordNetworkActivity(Count count, string direction)
        {
            Process process;
            try
            {
                // A pid of -1, or one whose process has exited, throws ArgumentException, and the
                // count is dropped.
                process = Process.GetProcessById(count.ProcessId);
            }
            catch (ArgumentException)
            {
                // The process has exited; the monitor needs the Process.
                return;
            }
            using (process)
            {
                SuspiciousProcessMonitor.RecordNetworkActivity(process, count.ProcessName, count.Bytes, direction);
            }
        }

        private static void ReportHighDataSender(string processName, long total)
        {
            string path;
            lock (SustainableConnectionWatchDog.counterLock)
            {
                SEBSettings.highDataProcessPaths.TryGetValue(processName, out path);
            }
            Logger.AddWarning(string.Format(
                "Process '{0}' ({1}) has sent {2} bytes during the exam, at or above the limit of {3} bytes.",
                processName, string.IsNullOrEmpty(path) ? "<unknown path>" : path, total,
                SEBSettings.suspiciousProcessDataTransferMinimumDataLimit));
            // The form is null until the start sets it, and the warning above is logged either
            // way.
            SebWindowsClientForm form = SEBClientInfo.SebWindowsClientForm;
            if (form != null)
            {
                form.SustainableIpConnectionDelegateCallBackMethod(processName);
            }
        }
    }
}
