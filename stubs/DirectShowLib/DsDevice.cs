// Stand-in for the DirectShow library (DirectShowLib), the Windows camera API. It holds only what
// CameraDeviceInventory calls and reads the capture devices registered for a category in the registry,
// one device for each subkey of HKEY_CLASSES_ROOT\CLSID\{category}\Instance.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        /// <summary>The video input (capture) device category.</summary>
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class DsDevice : IDisposable
    {
        public string Name { get; private set; }

        public string DevicePath { get; private set; }

        /// <summary>The devices registered for the category; an empty array when there is none.</summary>
        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var devices = new List<DsDevice>();
            using (RegistryKey instances = Registry.ClassesRoot.OpenSubKey(
                "CLSID\\" + category.ToString("B").ToUpperInvariant() + "\\Instance"))
            {
                if (instances == null)
                {
                    return devices.ToArray();
                }
                foreach (string subKeyName in instances.GetSubKeyNames())
                {
                    using (RegistryKey device = instances.OpenSubKey(subKeyName))
                    {
                        if (device != null)
                        {
                            devices.Add(new DsDevice
                            {
                                Name = device.GetValue("FriendlyName") as string,
                                DevicePath = device.GetValue("DevicePath") as string
                            });
                        }
                    }
                }
            }
            return devices.ToArray();
        }

        public void Dispose()
        {
        }
    }
}
