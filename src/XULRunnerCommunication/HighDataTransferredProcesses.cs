/*
 * Plain settable record pairing a process name and full path with a data size.
 */
namespace SebWindowsClient.XULRunnerCommunication
{
    public class HighDataTransferredProcesses
    {
        public string ProcessName { get; set; }

        public string FullPath { get; set; }

        public long DataSize { get; set; }
    }
}
