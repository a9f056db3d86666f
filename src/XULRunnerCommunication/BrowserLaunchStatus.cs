/*
 * Holds the outcome of one exam browser launch as settable properties with no logic. It has launch
 * and error details, window and desktop confirmation results, capture protection state and
 * signature facts.
 */
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace SebWindowsClient.XULRunnerCommunication
{
    public class BrowserLaunchStatus
    {
        public bool succeeded { get; set; }
        public int attempts { get; set; }
        public int win32Error { get; set; }
        public string win32ErrorName { get; set; }
        public string win32Message { get; set; }
        /// <summary>
        /// AllowedProcessIdentity.IsExamBrowser compares each 'chrome' process image with this
        /// value through SamePath. When it is blank, that check falls back to a signature check
        /// instead.
        /// </summary>
        public string resolvedPath { get; set; }
        public bool existedBefore { get; set; }
        public bool existedAfter { get; set; }
        public bool windowConfirmed { get; set; }
        public int windowConfirmMs { get; set; }
        public int windowProcessId { get; set; }
        public string windowFailureStage { get; set; }
        public int browserExitCode { get; set; }
        public bool desktopSwitchConfirmed { get; set; }
        public int desktopSwitchWin32Error { get; set; }
        public bool examWindowCaptureProtected { get; set; }
        public string examWindowCaptureProtectionState { get; set; }
        public bool signatureValid { get; set; }
        public bool chainsToExpectedSigner { get; set; }
        public string thumbprint { get; set; }
        public string signerSubject { get; set; }
    }
}
