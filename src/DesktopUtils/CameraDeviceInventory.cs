using System;
using System.Collections.Generic;
using System.Management;
using DirectShowLib;
using Microsoft.Win32;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;

namespace SebWindowsClient.DesktopUtils
{
	/// <summary>
	/// How a camera reaches the machine, which is what decides whether it is
	/// allowed in an exam.
	///
	/// It is read from the device's hardware bus, its container id and whether
	/// Windows considers it removable, not from its name.
	/// </summary>
	public enum CameraOrigin
	{
		/// <summary>On an internal hardware bus and reported as not removable.</summary>
		BuiltIn,

		/// <summary>On a hardware bus and reported as removable - a USB webcam.</summary>
		ExternalRemovable,

		/// <summary>
		/// No physical device backs the capture source, or it sits on a
		/// software enumerator, regardless of what it is called.
		/// </summary>
		Virtual,

		/// <summary>
		/// Could not be read. Such a device is not treated as a built-in camera.
		/// </summary>
		Unknown
	}

	public static class CameraDeviceInventory
	{
		/// <summary>
		/// The last enumeration, reused for up to CacheTtlMilliseconds.
		/// </summary>
		private static List<CameraDevice> cached;
		private static DateTime cachedAt;
		private const int CacheTtlMilliseconds = 5000;
		private static readonly object CacheLock = new object();

		/// <summary>
		/// Enumerators of software devices rather than hardware buses.
		/// </summary>
		internal static readonly string[] VirtualEnumerators = { "ROOT", "SWD", "UMB" };

		/// <summary>
		/// Enumerate with a short cache.
		/// </summary>
		public static List<CameraDevice> Enumerate()
		{
			return Enumerate(false);
		}

		/// <param name="forceRefresh">Bypass the cache.</param>
		public static List<CameraDevice> Enumerate(bool forceRefresh)
		{
			lock (CacheLock)
			{
				if (!forceRefresh && cached != null
					&& (DateTime.UtcNow - cachedAt).TotalMilliseconds < CacheTtlMilliseconds)
				{
					return new List<CameraDevice>(cached);
				}
			}

			// Enumerated outside the lock on purpose: enumeration can be slow,
			// and holding the lock across it would serialise all callers.
			var fresh = EnumerateUncached();

			lock (CacheLock)
			{
				cached = fresh;
				cachedAt = DateTime.UtcNow;
			}

			return new List<CameraDevice>(fresh);
		}

		private static List<CameraDevice> EnumerateUncached()
		{
			// Keyed so a device seen through both WMI and DirectShow is counted
			// once; scanners are dropped before they are added.
			var devices = new Dictionary<string, CameraDevice>(StringComparer.OrdinalIgnoreCase);
			try
			{
				var scanners = SafeScannerNames();

				var wmiDevices = EnumerateFromWmi(scanners);
				var directShowDevices = EnumerateFromDirectShow(scanners);

				if (wmiDevices == null && directShowDevices == null)
				{
					throw new InvalidOperationException("Neither WMI nor DirectShow could enumerate cameras");
				}

				if (wmiDevices != null)
				{
					foreach (var device in wmiDevices)
					{
						string key = KeyFor(device);
						if (!devices.ContainsKey(key))
						{
							devices[key] = device;
						}
					}
				}

				if (directShowDevices != null)
				{
					foreach (var device in directShowDevices)
					{
						string key = KeyFor(device);
						if (!devices.ContainsKey(key))
						{
							devices[key] = device;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Camera enumeration failed", null, e);
				throw;
			}

			var list = new List<CameraDevice>(devices.Values);
			foreach (var device in list)
			{
				device.Origin = Classify(device);
				device.AllowListed = IsAllowListed(device.Name);
			}

			ApplyPolicy(list);
			return list;
		}

		/// <summary>
		/// Settle each device's verdict.
		///
		/// The rule this implements:
		///   - a built-in camera is always acceptable
		///   - a virtual camera is never acceptable
		///   - an external removable camera is acceptable when allow-listed, or
		///     when there is no built-in camera and it is the only non-virtual one
		///   - a camera of unknown origin is acceptable when allow-listed or
		///     named as a built-in camera, or under the same single-camera rule
		/// </summary>
		private static void ApplyPolicy(List<CameraDevice> devices)
		{
			bool hasBuiltIn = devices.Exists(d => d.Origin == CameraOrigin.BuiltIn);
			int otherCount = devices.FindAll(d => d.Origin != CameraOrigin.Virtual).Count;

			foreach (var device in devices)
			{
				switch (device.Origin)
				{
					case CameraOrigin.BuiltIn:
						device.Acceptable = true;
						break;

					case CameraOrigin.Virtual:
						device.Acceptable = false;
						break;

					case CameraOrigin.ExternalRemovable:
						if (device.AllowListed)
						{
							device.Acceptable = true;
						}
						else if (!hasBuiltIn && otherCount <= 1)
						{
							device.Acceptable = true;
							device.OriginEvidence += "; allowed as the only camera on this machine";
						}
						else
						{
							device.Acceptable = false;
						}
						break;

					default:
						if (device.AllowListed || CommonUtilities.IsBuiltInCamera(device.Name ?? string.Empty))
						{
							device.Acceptable = true;
						}
						else if (!hasBuiltIn && otherCount <= 1)
						{
							device.Acceptable = true;
							device.OriginEvidence += "; allowed as the only camera on this machine (unclassified)";
						}
						else
						{
							device.Acceptable = false;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Decide a device's origin from what Windows reports about how it is
		/// connected to this machine.
		/// </summary>
		public static CameraOrigin Classify(CameraDevice device)
		{
			if (device == null)
			{
				return CameraOrigin.Unknown;
			}

			try
			{
				if (!device.HasPnpBacking)
				{
					device.OriginEvidence = "no PnP device backs this capture source - software camera";
					return CameraOrigin.Virtual;
				}

				string enumerator = (device.Enumerator ?? string.Empty).ToUpperInvariant();

				if (Array.Exists(VirtualEnumerators, e => e == enumerator))
				{
					device.OriginEvidence = "enumerator " + enumerator + " - software device, not on a hardware bus";
					return CameraOrigin.Virtual;
				}

				if (enumerator.Length == 0)
				{
					// PnP id present but the enumerator could not be read from it.
					device.OriginEvidence = "PnP id present but enumerator unreadable";
					return CameraOrigin.Unknown;
				}

				if (IsSystemContainer(device.ContainerId))
				{
					// Lives in the local machine's own container.
					device.OriginEvidence = "enumerator " + enumerator + ", in the local machine container - built into this machine";
					return CameraOrigin.BuiltIn;
				}

				if (enumerator == "PCI" || enumerator == "ACPI")
				{
					// Internal buses - a laptop's own camera lives here.
					device.OriginEvidence = "enumerator " + enumerator + " - not a removable bus, built in";
					return CameraOrigin.BuiltIn;
				}

				bool? removable = device.IsRemovable;
				if (!removable.HasValue)
				{
					device.OriginEvidence = "enumerator " + enumerator + " but removability could not be read";
					return CameraOrigin.Unknown;
				}

				if (removable.Value)
				{
					device.OriginEvidence = "enumerator " + enumerator + ", reported removable - externally connected";
					return CameraOrigin.ExternalRemovable;
				}

				device.OriginEvidence = "enumerator " + enumerator + ", reported non-removable - built into this machine";
				return CameraOrigin.BuiltIn;
			}
			catch (Exception e)
			{
				device.OriginEvidence = "classification failed: " + e.Message;
				return CameraOrigin.Unknown;
			}
		}

		/// <summary>
		/// Whether a device counts as acceptable for the multiple-camera rule,
		/// as settled by <see cref="ApplyPolicy"/>.
		/// </summary>
		public static bool IsAcceptable(CameraDevice device)
		{
			return device == null || device.Acceptable;
		}

		public static List<CameraDevice> Unacceptable(List<CameraDevice> devices)
		{
			if (devices == null)
			{
				return new List<CameraDevice>();
			}

			return devices.FindAll(d => !IsAcceptable(d));
		}

		public static string Describe(CameraDevice device)
		{
			if (device == null)
			{
				return "<null>";
			}

			return string.Format(
				"'{0}' [{1}] id={2} ({3})",
				device.Name,
				device.Origin,
				string.IsNullOrEmpty(device.PnpDeviceId) ? "<none>" : device.PnpDeviceId,
				device.OriginEvidence ?? "no evidence");
		}

		// ----------------------------------------------------------------- //
		// Enumeration sources
		// ----------------------------------------------------------------- //

		private static IEnumerable<CameraDevice> EnumerateFromWmi(HashSet<string> scanners)
		{
			var devices = new List<CameraDevice>();
			try
			{
				using (var searcher = new ManagementObjectSearcher(
					"root\\CIMV2",
					"SELECT * FROM Win32_PnPEntity WHERE PNPClass=\"Image\" OR PNPClass=\"Camera\""))
				using (var collection = searcher.Get())
				{
					foreach (ManagementBaseObject device in collection)
					{
						try
						{
							string name = SafeString(device, "Caption");
							if (string.IsNullOrWhiteSpace(name) || scanners.Contains(name))
							{
								continue;
							}

							string pnpId = SafeString(device, "PNPDeviceID");

							devices.Add(new CameraDevice
							{
								Name = name,
								PnpDeviceId = pnpId,
								Enumerator = EnumeratorOf(pnpId),
								HasPnpBacking = !string.IsNullOrWhiteSpace(pnpId),
								IsRemovable = ReadRemovable(pnpId),
								ContainerId = ReadContainerId(pnpId)
							});
						}
						finally
						{
							try { device.Dispose(); } catch { }
						}
					}
				}
			}
			catch (Exception e)
			{
				// Non-fatal: DirectShow enumeration still runs.
				Logger.AddWarning("WMI camera enumeration failed", null, e);
				return null;
			}
			return devices;
		}

		private static IEnumerable<CameraDevice> EnumerateFromDirectShow(HashSet<string> scanners)
		{
			var devices = new List<CameraDevice>();
			try
			{
				foreach (DsDevice device in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
				{
					try
					{
						try
						{
							string name = device.Name;
							if (string.IsNullOrWhiteSpace(name) || scanners.Contains(name))
							{
								continue;
							}

							string pnpId = PnpIdFromDevicePath(device.DevicePath);

							devices.Add(new CameraDevice
							{
								Name = name,
								PnpDeviceId = pnpId,
								Enumerator = EnumeratorOf(pnpId),
								HasPnpBacking = !string.IsNullOrWhiteSpace(pnpId),
								IsRemovable = ReadRemovable(pnpId),
								ContainerId = ReadContainerId(pnpId)
							});
						}
						catch (Exception e)
						{
							Logger.AddWarning("Could not read a DirectShow capture device", null, e);
						}
					}
					finally
					{
						try { device.Dispose(); } catch { }
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddWarning("DirectShow camera enumeration failed", null, e);
				return null;
			}
			return devices;
		}

		private static HashSet<string> SafeScannerNames()
		{
			try
			{
				return new HashSet<string>(CommonUtilities.listScanners(), StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception e)
			{
				Logger.AddWarning("Could not enumerate scanners; they will not be filtered out of the camera list", null, e);
				return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			}
		}

		// ----------------------------------------------------------------- //
		// Device identity
		//
		// Devices are keyed on the PnP device id where there is one, and on
		// the name otherwise.
		// ----------------------------------------------------------------- //

		private static string KeyFor(CameraDevice device)
		{
			if (!string.IsNullOrWhiteSpace(device.PnpDeviceId))
			{
				return "id:" + device.PnpDeviceId.ToUpperInvariant();
			}
			return "name:" + (device.Name ?? string.Empty).ToLowerInvariant();
		}

		/// <summary>
		/// Turn a DirectShow device path (a \\?\ prefix, the instance path with
		/// '#' separators, then an interface class GUID) into a PnP device
		/// instance id.
		/// </summary>
		private static string PnpIdFromDevicePath(string devicePath)
		{
			if (string.IsNullOrWhiteSpace(devicePath))
			{
				return null;
			}

			try
			{
				string id = devicePath;

				const string lead = "\\\\?\\";
				int leadIndex = id.IndexOf(lead, StringComparison.Ordinal);
				if (leadIndex < 0)
				{
					return null;
				}
				id = id.Substring(leadIndex + lead.Length);

				// Everything from the class GUID on is the interface class and
				// an instance ordinal, not part of the device instance path.
				int brace = id.IndexOf('{');
				if (brace > 0)
				{
					id = id.Substring(0, brace);
				}

				id = id.Trim('#', '\\', ' ');
				if (id.Length == 0)
				{
					return null;
				}

				string mapped = id.Replace('#', '\\').ToUpperInvariant();

				// A device instance path always has at least ENUMERATOR\FOLDER.
				return mapped.IndexOf('\\') > 0 ? mapped : null;
			}
			catch
			{
				return null;
			}
		}

		internal static string EnumeratorOf(string pnpDeviceId)
		{
			if (string.IsNullOrWhiteSpace(pnpDeviceId))
			{
				return null;
			}

			int slash = pnpDeviceId.IndexOf('\\');
			return slash > 0 ? pnpDeviceId.Substring(0, slash).ToUpperInvariant() : null;
		}

		/// <summary>
		/// Windows' removability flag for a device, from its Enum registry key:
		/// Capabilities bit 0x4 (CM_DEVCAP_REMOVABLE).
		///
		/// null means it could not be established, which Classify must not
		/// translate into "built-in".
		/// </summary>
		private static bool? ReadRemovable(string pnpDeviceId)
		{
			if (string.IsNullOrWhiteSpace(pnpDeviceId))
			{
				return null;
			}

			try
			{
				using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
				using (var key = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnpDeviceId))
				{
					if (key == null)
					{
						return null;
					}

					object capabilities = key.GetValue("Capabilities");
					if (!(capabilities is int))
					{
						return null;
					}

					return ((int)capabilities & CmDevcapRemovable) != 0;
				}
			}
			catch (Exception e)
			{
				Logger.AddWarning("Could not read removability for '" + pnpDeviceId + "'", null, e);
				return null;
			}
		}

		/// <summary>CM_DEVCAP_REMOVABLE from cfgmgr32.h.</summary>
		private const int CmDevcapRemovable = 0x00000004;

		/// <summary>
		/// The device's container id, from its Enum registry key, which
		/// identifies the physical machine or appliance the hardware is part of.
		/// </summary>
		private static string ReadContainerId(string pnpDeviceId)
		{
			if (string.IsNullOrWhiteSpace(pnpDeviceId))
			{
				return null;
			}

			try
			{
				using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
				using (var key = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnpDeviceId))
				{
					return key == null ? null : key.GetValue("ContainerID") as string;
				}
			}
			catch (Exception e)
			{
				Logger.AddWarning("Could not read container id for '" + pnpDeviceId + "'", null, e);
				return null;
			}
		}

		/// <summary>Windows' fixed container id for the local machine.</summary>
		private const string SystemContainerId = "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}";

		/// <summary>
		/// Whether the container id is the local machine's own container.
		/// </summary>
		private static bool IsSystemContainer(string containerId)
		{
			return !string.IsNullOrWhiteSpace(containerId)
				&& string.Equals(containerId.Trim(), SystemContainerId, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsAllowListed(string name)
		{
			try
			{
				return !string.IsNullOrWhiteSpace(name)
					&& SEBSettings.allowedCameras != null
					&& SEBSettings.allowedCameras.Contains(name.ToLowerInvariant());
			}
			catch
			{
				return false;
			}
		}

		private static string SafeString(ManagementBaseObject device, string property)
		{
			try
			{
				object value = device[property];
				return value == null ? null : value.ToString();
			}
			catch
			{
				return null;
			}
		}
	}
}
