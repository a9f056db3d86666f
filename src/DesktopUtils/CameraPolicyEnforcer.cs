using System;
using System.Linq;
using System.Collections.Generic;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.DesktopUtils
{
	/// <summary>
	/// Applies the camera policy against a fresh enumeration of the machine.
	/// </summary>
	public static class CameraPolicyEnforcer
	{
		/// <summary>
		/// What must not be present for this exam: virtual cameras when they
		/// are blocked, and unacceptable cameras when more than one camera is
		/// blocked.
		/// </summary>
		public static List<CameraDevice> Offenders(List<CameraDevice> devices)
		{
			if (devices == null)
			{
				return new List<CameraDevice>();
			}
			return devices.Where(d =>
				(SEBSettings.blockObsCamera && d.Origin == CameraOrigin.Virtual)
				|| (SEBSettings.blockMoreThanOneCamera && !CameraDeviceInventory.IsAcceptable(d))).ToList();
		}

		/// <summary>
		/// Enumerate and evaluate.
		///
		/// A scan that fails returns an empty list, and an empty list is
		/// indistinguishable from a clean machine - so a scan that comes up
		/// short must never be trusted as "the camera is gone". The out
		/// parameter carries that signal.
		/// </summary>
		public static List<CameraDevice> OffendersNow(bool forceRefresh, out bool scanFailed)
		{
			scanFailed = false;
			try
			{
				return Offenders(CameraDeviceInventory.Enumerate(forceRefresh));
			}
			catch (Exception e)
			{
				scanFailed = true;
				Logger.AddError("Camera policy evaluation failed", null, e);
				return new List<CameraDevice>();
			}
		}

		public static List<CameraDevice> OffendersNow(bool forceRefresh)
		{
			bool scanFailed;
			return OffendersNow(forceRefresh, out scanFailed);
		}

		/// <summary>
		/// One device name per line.
		/// </summary>
		public static string NamesOf(List<CameraDevice> offenders)
		{
			if (offenders == null || offenders.Count == 0)
			{
				return string.Empty;
			}
			return string.Join("\n", offenders.Select(d => d.Name ?? "<unnamed>").ToArray());
		}

		/// <summary>
		/// Re-evaluate a momentary camera reading before acting on it.
		///
		/// Scans again up to cameraRecheckAttempts times, waiting
		/// cameraRecheckDelaySeconds after each attempt that does not clear,
		/// then takes one last look. Returns true when the reading clears on
		/// any scan.
		///
		/// Runs the checks synchronously; callers on a UI or service thread must
		/// arrange for that not to block them.
		/// </summary>
		/// <param name="showMessage">
		/// Called with the names of the cameras still present at each attempt
		/// that still sees them. Executed off the UI thread, so the callback
		/// must dispatch itself.
		/// </param>
		public static bool CandidateCleared(Action<string> showMessage)
		{
			int attempts = SEBSettings.cameraRecheckAttempts;
			int delaySeconds = SEBSettings.cameraRecheckDelaySeconds;

			if (attempts <= 0)
			{
				Logger.AddInformation("Camera re-check disabled (cameraRecheckAttempts = 0)");
				if (showMessage != null)
				{
					var now = OffendersNow(true);
					showMessage(now.Count > 0 ? NamesOf(now) : SEBSettings.multipleCameraNames ?? string.Empty);
				}
				return false;
			}

			for (int attempt = 1; attempt <= attempts; attempt++)
			{
				bool scanFailed;
				var offenders = OffendersNow(true, out scanFailed);

				if (scanFailed)
				{
					// A scan failure must never clear the machine: a failed
					// enumeration returns the same empty list as a clean one.
					Logger.AddWarning(string.Format(
						"Camera re-check attempt {0} of {1}: the scan failed; not treating that as removal",
						attempt, attempts));
					if (delaySeconds > 0)
					{
						System.Threading.Thread.Sleep(delaySeconds * 1000);
					}
					continue;
				}

				if (offenders.Count == 0)
				{
					Logger.AddInformation(string.Format(
						"Camera re-check: machine is clean on attempt {0} of {1}", attempt, attempts));
					return true;
				}

				var names = NamesOf(offenders);
				SEBSettings.multipleCameraNames = names;
				Logger.AddWarning(string.Format(
					"Camera re-check attempt {0} of {1}; still present: {2}",
					attempt, attempts, string.Join(" | ", offenders.Select(CameraDeviceInventory.Describe).ToArray())));

				if (showMessage != null)
				{
					showMessage(names);
				}

				if (delaySeconds > 0)
				{
					System.Threading.Thread.Sleep(delaySeconds * 1000);
				}
			}

			// One last look after the final delay, since a source can finish
			// registering during that wait.
			var final = OffendersNow(true, out var finalScanFailed);
			if (finalScanFailed)
			{
				Logger.AddError("Camera re-check: the final scan failed; the camera is presumed still present");
				return false;
			}
			if (final.Count == 0)
			{
				Logger.AddInformation("Camera re-check: cleared on the final scan");
				return true;
			}

			// Record what is still present.
			SEBSettings.multipleCameraNames = NamesOf(final);

			Logger.AddError(string.Format(
				"Camera re-check exhausted after {0} attempt(s); still present: {1}",
				attempts, string.Join(" | ", final.Select(CameraDeviceInventory.Describe).ToArray())));
			return false;
		}
	}
}
