/*
 * Describes one process seen as an overlay: its name, path, original name, window titles and
 * signal text. It also keeps counts and times for detections and kill attempts, and a whitelisted
 * flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class OverlayProcessDetection
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public string OriginalName { get; set; }

        public List<string> WindowTitles { get; set; }

        public string Signals { get; set; }

        public int NoOfTimesDetected { get; set; }

        public int NoOfTimesKillFailed { get; set; }

        public bool Killed { get; set; }

        public bool Whitelisted { get; set; }

        public int NoOfTimesKilled { get; set; }

        public string FirstDetectedAt { get; set; }

        public string LastDetectedAt { get; set; }

        /// <summary>
        /// WindowTitles starts empty so callers can add titles without a null check. There is no
        /// Clone here, so copies share this list.
        /// </summary>
        public OverlayProcessDetection()
        {
            WindowTitles = new List<string>();
        }
    }
}
