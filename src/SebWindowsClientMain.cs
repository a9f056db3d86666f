/*
 * Runs startup as a chain of gates, any of which can end the process before the main window
 * exists: the single-instance gate, the assembly pre-flight, then the camera policy. The clock
 * change monitor starts between the pre-flight and the camera check, and the system's time-changed
 * event feeds it. The form is published in SEBClientInfo before any watchdog starts. The three
 * watchdogs live only around Application.Run: they start just before it and stop right after it
 * returns.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DesktopUtils;
using SebWindowsClient.DiagnosticsUtils;
using SebWindowsClient.ProcessUtils;

namespace SebWindowsClient
{
    public static class SebWindowsClientMain
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Initialize returns false while another process holds the gate. The first argument,
            // or null when there is none, lets a repeated launch with the same argument skip the
            // notice.
            if (!PrimaryInstanceGate.Initialize())
            {
                // A secondary launch stands down at once, touching nothing else.
                if (DuplicateLaunchMonitor.ShouldShowNotice(args.Length > 0 ? args[0] : null))
                {
                    MessageBox.Show("Safe Exam Browser is already running.", "Safe Exam Browser");
                }
                return;
            }
            Logger.AddInformation("SEB started as the primary instance.");

            AssemblyPreflight.Result preflight = AssemblyPreflight.Run();
            if (preflight.AnyProblem)
            {
                MessageBox.Show(AssemblyPreflight.DescribeForOperator(preflight), "Safe Exam Browser");
                Logger.AddError("SEB quits: its dependencies did not pass the pre-flight.");
                return;
            }

            ClockChangeMonitor.Start();
            SystemEvents.TimeChanged += (sender, e) => ClockChangeMonitor.RecordClockChange();
            Logger.AddInformation("Clock change monitor started.");

            // Because of the short-circuit, CandidateCleared runs only when an offending camera is
            // present. Its callback gets the offending names as one string to show, and a false
            // result ends startup.
            if (CameraPolicyEnforcer.OffendersNow(true).Count > 0
                && !CameraPolicyEnforcer.CandidateCleared(names => MessageBox.Show(
                    "Please remove or disable these cameras:\n" + names, "Safe Exam Browser")))
            {
                Logger.AddError("SEB quits: a camera that this exam does not allow is still present.");
                return;
            }
            Logger.AddInformation("Camera check passed.");

            var form = new SebWindowsClientForm();
            SEBClientInfo.SebWindowsClientForm = form;
            var sustainableConnectionWatchDog = new SustainableConnectionWatchDog();
            sustainableConnectionWatchDog.StartWatchDog();
            WatchHighDataSendingProcessHandler.EnableHighDataSendingProcessHandler();
            RemoteAccessHandler.EnableRemoteAccessWatchDog();
            Logger.AddInformation("Watchdogs started: sustainable connections, high-data senders, remote access.");

            Application.Run(form);

            sustainableConnectionWatchDog.StopWatchDog();
            WatchHighDataSendingProcessHandler.DisableHighDataSendingProcessHandler();
            RemoteAccessHandler.DisableRemoteAccessWatchDog();
            Logger.AddInformation("SEB closed; watchdogs stopped.");
        }
    }
}
