/*
 * Holds the exam settings and the mutable session state as public static fields that the monitors
 * read and write directly, with no accessors. Setting fields start from working defaults and are
 * plain fields, so a change applies to whatever reads them afterwards, but a reader that copies a
 * value at construction keeps the old one; HighDataSendingProcessWatchDog does this with
 * traceDataCheckSeconds. The ordinary collections carry no lock of their own. The per-process byte
 * counters are read and zeroed under SustainableConnectionWatchDog.counterLock,
 * recentSentDataByProcessName is a ConcurrentDictionary, and overlayDetections sits beside
 * overlayDetectionLock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SebWindowsClient.XULRunnerCommunication;

namespace SebWindowsClient.ConfigurationUtils
{
    /// <summary>
    /// The exam settings and the shared counters that the monitors read and write. An exam's
    /// configuration reaches SEB outside this part of it, so every setting carries a working default.
    /// </summary>
    public static class SEBSettings
    {
        // Exam settings: lists
        public static List<string> whiteListedProcess = new List<string>();
        public static List<string> whiteListedIPAddresses = new List<string>();
        public static List<string> blockListedPorts = new List<string>();
        public static List<string> prohibitedProcessesDefaultStrict = new List<string>();
        public static List<string> allowedCameras = new List<string>();
        public static List<string> remoteAccessPublisherAllowList = new List<string>();

        // Exam settings: values
        public static string expectedBrowserAuthenticodeThumbprint = null;
        public static string traceEventSessionName = "SebNetworkTraceSession";
        public static int remoteAccessScanIntervalSeconds = 30;
        public static int remoteAccessActionableScore = 6;
        public static int suspiciousProcessRestartsToTerminate = 5;
        public static int suspiciousProcessRestartWindowSeconds = 60;
        public static int suspiciousNetworkTrickleMinIntervals = 5;
        public static int suspiciousNetworkTrickleMinSeconds = 300;
        public static int cameraRecheckAttempts = 3;
        public static int cameraRecheckDelaySeconds = 5;
        /// <summary>
        /// Seconds between high-data ticks. HighDataSendingProcessWatchDog raises values below 1 to
        /// 1 and reads this only in its constructor, so 10 gives a 10000 ms timer.
        /// </summary>
        public static int traceDataCheckSeconds = 10;
        public static long suspiciousNetworkTrickleTotalBytes = 65536;
        /// <summary>
        /// 5242880 bytes is 5 × 1024 × 1024, which is 5 MiB. A process is reported once, on the
        /// tick where its running sent total in recentSentDataByProcessName first reaches this
        /// value.
        /// </summary>
        public static long suspiciousProcessDataTransferMinimumDataLimit = 5242880;
        public static bool detectRemoteAccessProcesses = true;
        public static bool trackNetTcpIpData = true;
        public static bool blockObsCamera = true;
        public static bool blockMoreThanOneCamera = true;
        public static bool reportUnidentifiableRestartLoops = true;
        public static bool treatRespawnAfterKillAsEvasion = true;
        // SEB reports by default; it terminates only where an exam turns enforcement on.
        public static bool enforceSuspiciousProcessKills = false;
        /// <summary>
        /// Consulted only once enforceSuspiciousProcessKills is on. With a remote-access signal and
        /// this false, MayTerminate refuses whatever the image's trust class.
        /// </summary>
        public static bool enforceRemoteAccessKills = false;

        // Session state and counters
        public static int sustainableExecutionNo = 0;
        public static List<string> sustainedProcessNames = new List<string>();
        public static List<string> sustainedProcessNamesWithPort = new List<string>();
        public static List<string> sebKilledProcesses = new List<string>();
        public static List<int> sustainedProcessIds = new List<int>();
        public static Dictionary<string, int> sustainedConnectionEntries = new Dictionary<string, int>();
        public static Dictionary<string, int> numberOfTimesProcessKilled = new Dictionary<string, int>();
        // Process name to pid
        public static Dictionary<string, int> sentDataByProcessIdAndName = new Dictionary<string, int>();
        /// <summary>
        /// Like sentDataByProcessIdAndName, this holds one pid per name. TakeCounts uses -1 for a
        /// name without an entry, and such a count is then dropped because looking up that id
        /// throws.
        /// </summary>
        public static Dictionary<string, int> receivedDataByProcessIdAndName = new Dictionary<string, int>();
        // Pid to process name
        public static Dictionary<int, string> highDataProcessNames = new Dictionary<int, string>();
        // Process name to image path
        public static Dictionary<string, string> highDataProcessPaths = new Dictionary<string, string>();
        public static Dictionary<string, string> whitelistedProcessPaths = new Dictionary<string, string>();
        // Process name to bytes
        public static Dictionary<string, long> sentDataByProcessName = new Dictionary<string, long>();
        public static Dictionary<string, long> receivedDataByProcessName = new Dictionary<string, long>();
        public static Dictionary<string, long> totalDataSentByProcess = new Dictionary<string, long>();
        public static Dictionary<string, long> totalDataReceivedByProcess = new Dictionary<string, long>();
        public static Dictionary<string, long> whiteListedProcessSentData = new Dictionary<string, long>();
        public static Dictionary<string, long> whiteListedProcessReceivedData = new Dictionary<string, long>();
        /// <summary>
        /// Running sent total per process name across ticks. HighDataSendingProcessWatchDog adds
        /// each tick's count with AddOrUpdate, which this concurrent type applies atomically per
        /// key.
        /// </summary>
        public static ConcurrentDictionary<string, long> recentSentDataByProcessName = new ConcurrentDictionary<string, long>();
        public static Dictionary<string, OverlayProcessDetection> overlayDetections = new Dictionary<string, OverlayProcessDetection>();
        public static object overlayDetectionLock = new object();
        // Null until the exam browser has been launched.
        public static BrowserLaunchStatus browserLaunchStatus = null;
        public static string multipleCameraNames = null;
    }
}
