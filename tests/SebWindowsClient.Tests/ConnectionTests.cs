/*
 * Feeds traced packet sizes to the connection watchdog by hand and checks the per-process tallies
 * that SEBSettings shares. It also checks the high-data watchdog's reporting and the netstat
 * parsing. Each watchdog is stopped right after it is created, so the test drives it only by
 * direct calls. Forget clears every collection an entry can land in, because these collections are
 * static and outlive a test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.ProcessUtils;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Removes entries by process id from the id-keyed collections and by name from the
        /// name-keyed ones. The recent-sent map is concurrent, so it needs TryRemove.
        /// </summary>
        private static void Forget(string name, int pid)
        {
            SEBSettings.sustainedProcessIds.Remove(pid);
            SEBSettings.sustainedConnectionEntries.Remove(name);
            SEBSettings.highDataProcessNames.Remove(pid);
            SEBSettings.highDataProcessPaths.Remove(name);
            SEBSettings.sentDataByProcessIdAndName.Remove(name);
            SEBSettings.receivedDataByProcessIdAndName.Remove(name);
            SEBSettings.sentDataByProcessName.Remove(name);
            SEBSettings.receivedDataByProcessName.Remove(name);
            SEBSettings.totalDataSentByProcess.Remove(name);
            SEBSettings.totalDataReceivedByProcess.Remove(name);
            long ignored;
            SEBSettings.recentSentDataByProcessName.TryRemove(name, out ignored);
        }

        [Fact]
        public void TracedBytesAreCountedPerProcessButNotForWhiteListed()
        {
            var watchDog = new SustainableConnectionWatchDog();
            watchDog.StopWatchDog();
            try
            {
                // Sends of 100 and 50 from one process add up to 150, both in the per-name count
                // and in the running total. The received 70 is tallied separately.
                watchDog.returnTraceDataPackets(990001, "tracedtool", "/opt/exam-test/tracedtool", 100, null);
                watchDog.returnTraceDataPackets(990001, "tracedtool", "/opt/exam-test/tracedtool", 50, null);
                watchDog.returnTraceReceivedDataPackets(990001, "tracedtool", "/opt/exam-test/tracedtool", 70, null);
                Assert.Contains(990001, SEBSettings.sustainedProcessIds);
                Assert.Equal(150, SEBSettings.sentDataByProcessName["tracedtool"]);
                Assert.Equal(150, SEBSettings.totalDataSentByProcess["tracedtool"]);
                Assert.Equal(70, SEBSettings.receivedDataByProcessName["tracedtool"]);
                Assert.Equal(70, SEBSettings.totalDataReceivedByProcess["tracedtool"]);
                Assert.Equal("/opt/exam-test/tracedtool", SEBSettings.highDataProcessPaths["tracedtool"]);

                // A white-listed name is skipped before any tally is made, so neither its id nor
                // its bytes appear.
                SEBSettings.whiteListedProcess.Add("allowedtool");
                watchDog.returnTraceDataPackets(990002, "allowedtool", "/opt/exam-test/allowedtool", 100, null);
                Assert.DoesNotContain(990002, SEBSettings.sustainedProcessIds);
                Assert.False(SEBSettings.sentDataByProcessName.ContainsKey("allowedtool"));
            }
            finally
            {
                SEBSettings.whiteListedProcess.Remove("allowedtool");
                Forget("tracedtool", 990001);
            }
        }

        [Fact]
        public void HighDataTickTakesTheCountsAndReportsOnce()
        {
            // A fresh name keeps counts from earlier runs or other tests out of this one.
            string name = "highdata" + Guid.NewGuid().ToString("N");
            long limit = SEBSettings.suspiciousProcessDataTransferMinimumDataLimit;
            int pid;
            using (Process own = Process.GetCurrentProcess()) pid = own.Id;
            var watchDog = new SustainableConnectionWatchDog();
            watchDog.StopWatchDog();
            var highData = new HighDataSendingProcessWatchDog();
            try
            {
                SEBSettings.suspiciousProcessDataTransferMinimumDataLimit = 1000;
                watchDog.returnTraceDataPackets(pid, name, "/opt/exam-test/highdata", 600, null);
                // Each check moves the per-name sent count into the recent total and resets it to
                // zero. The 600 bytes stay below the 1000 limit, so nothing is reported.
                highData.CheckDataTransferred();
                Assert.Equal(0, SEBSettings.sentDataByProcessName[name]);
                Assert.Equal(600, SEBSettings.recentSentDataByProcessName[name]);

                watchDog.returnTraceDataPackets(pid, name, "/opt/exam-test/highdata", 600, null);
                highData.CheckDataTransferred();
                watchDog.returnTraceDataPackets(pid, name, "/opt/exam-test/highdata", 600, null);
                highData.CheckDataTransferred();
                // The recent total grows from 600 to 1200 to 1800. The report fires once, at 1200
                // when the limit is first passed, and not again at 1800.
                Assert.Equal(1800, SEBSettings.recentSentDataByProcessName[name]);
                Assert.Equal(1, TestSupport.LogLinesContaining("Process '" + name + "' (/opt/exam-test/highdata) has sent 1200 bytes"));
                Assert.Equal(0, TestSupport.LogLinesContaining("Process '" + name + "' (/opt/exam-test/highdata) has sent 1800 bytes"));
            }
            finally
            {
                SEBSettings.suspiciousProcessDataTransferMinimumDataLimit = limit;
                Forget(name, pid);
            }
        }

        [Fact]
        public void NetstatSkipsWhiteListedRemoteAddresses()
        {
            int pid;
            using (Process own = Process.GetCurrentProcess()) pid = own.Id;
            string bin = Path.Combine(Path.GetTempPath(), "netstat" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Directory.CreateDirectory(bin);
                string netstat = Path.Combine(bin, "netstat.exe");
                // A shell script named netstat.exe, placed first on PATH, prints two established
                // rows for this process, one per remote address.
                File.WriteAllText(netstat, "#!/bin/sh\nprintf '  TCP    192.0.2.10:50001    203.0.113.5:443    ESTABLISHED    " + pid
                    + "\\r\\n  TCP    192.0.2.10:50002    198.51.100.7:443    ESTABLISHED    " + pid + "\\r\\n'\n");
                Process.Start("chmod", "+x " + netstat).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                // With the first remote address white-listed, only the second should survive.
                SEBSettings.whiteListedIPAddresses.Add("203.0.113.5");

                var ports = ListAllPorts.GetNetStatPorts().Where(port => port.processId == pid);
                Assert.Equal("198.51.100.7", Assert.Single(ports).remoteAddress);
            }
            finally
            {
                // The white-list entry, PATH and the script folder are all restored, so later
                // tests see the environment as it was.
                SEBSettings.whiteListedIPAddresses.Remove("203.0.113.5");
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }
    }
}
