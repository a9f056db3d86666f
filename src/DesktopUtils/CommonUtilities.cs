using System;
using System.Collections.Generic;
using System.Management;

namespace SebWindowsClient.DesktopUtils
{
	public static class CommonUtilities
	{
		/// <summary>The name says the camera is part of the machine.</summary>
		public static bool IsBuiltInCamera(string name)
		{
			foreach (string marker in new[] { "integrated", "built-in", "internal" })
			{
				if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The still-image devices (scanners), which Windows lists in the same Image class as cameras.
		/// A failure throws.
		/// </summary>
		public static List<string> listScanners()
		{
			var scanners = new List<string>();
			using (var searcher = new ManagementObjectSearcher("SELECT Caption, Service FROM Win32_PnPEntity WHERE PNPClass = 'Image'"))
			using (var devices = searcher.Get())
			{
				foreach (ManagementBaseObject device in devices)
				{
					string service = device["Service"] as string;
					string caption = device["Caption"] as string;
					if (caption != null && (string.Equals(service, "usbscan", StringComparison.OrdinalIgnoreCase)
						|| string.Equals(service, "scsiscan", StringComparison.OrdinalIgnoreCase)))
					{
						scanners.Add(caption);
					}
				}
			}
			return scanners;
		}
	}
}
