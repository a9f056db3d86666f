using System;
using System.Windows.Forms;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient
{
    /// <summary>SEB's main window.</summary>
    public class SebWindowsClientForm : Form
    {
        public SebWindowsClientForm()
        {
            Text = "Safe Exam Browser";
        }

        /// <summary>
        /// Tells the candidate that a process sends data over the network during the exam. Called from
        /// a watchdog thread, so it passes itself to the window's thread.
        /// </summary>
        public void SustainableIpConnectionDelegateCallBackMethod(string processName)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action<string>(SustainableIpConnectionDelegateCallBackMethod), processName);
                return;
            }
            Logger.AddWarning("Told the candidate to close '" + processName + "', which sends data over the network during the exam.");
            MessageBox.Show(this,
                "The application '" + processName + "' is sending data over the network during the exam. Please close it.",
                "Safe Exam Browser", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
