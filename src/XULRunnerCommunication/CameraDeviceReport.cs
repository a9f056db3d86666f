/*
 * A data-only record for one camera device: its identifiers, where it came from and on what
 * evidence, and two flags for allow-list membership and acceptability.
 */
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class CameraDeviceReport
    {
        public string name { get; set; }
        public string pnpDeviceId { get; set; }
        public string enumerator { get; set; }
        public string origin { get; set; }
        public string evidence { get; set; }
        public string containerId { get; set; }
        public bool allowListed { get; set; }
        public bool acceptable { get; set; }
    }
}
