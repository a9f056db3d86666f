/*
 * Builds camera entries in the registry and checks which ones the camera policy flags. Register
 * writes a capture-device instance under the class root. When capability or container data is
 * given, it also writes a matching device-enumeration key under the local machine hive, and each
 * key it makes is queued for undo. The theory checks origin classification alone, on hand-made
 * devices that differ in plug-and-play backing, bus enumerator, removability and container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DesktopUtils;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// GetDevicesOfCat lists one device per subkey here, so each Register call adds exactly one
        /// camera.
        /// </summary>
        private const string Instances = @"CLSID\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\Instance\";
        private const string InterfaceClass = "#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global";

        private static void Register(List<Action> undo, string name, string instancePath, int? capabilities, string containerId)
        {
            using (RegistryKey device = TestSupport.CreateKey(Registry.ClassesRoot, Instances + Guid.NewGuid().ToString("B"), undo))
            {
                device.SetValue("FriendlyName", name);
                // The device path wraps the instance path, whose '#' separators Register turns
                // into backslashes to find the enumeration key.
                device.SetValue("DevicePath", @"\\?\" + instancePath + InterfaceClass);
            }
            // A device given neither value gets no enumeration key, so there is no enumeration
            // data to read for it.
            if (capabilities == null && containerId == null) return;
            using (RegistryKey enumKey = TestSupport.CreateKey(Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Enum\" + instancePath.Replace('#', '\\').ToUpperInvariant(), undo))
            {
                if (capabilities.HasValue) enumKey.SetValue("Capabilities", capabilities.Value, RegistryValueKind.DWord);
                if (containerId != null) enumKey.SetValue("ContainerID", containerId);
            }
        }

        [Fact]
        public void SoftwareAndSecondExternalCameraAreOffenders()
        {
            var undo = new List<Action>();
            var allowed = SEBSettings.allowedCameras;
            int attempts = SEBSettings.cameraRecheckAttempts, delay = SEBSettings.cameraRecheckDelaySeconds;
            string names = SEBSettings.multipleCameraNames;
            try
            {
                Register(undo, "Test External Webcam", "usb#vid_046d&pid_0825&mi_00#6&2f8e3b1a&0&0000", 0x4, "{5C4A7E1D-1111-2222-3333-444455556666}");
                // With a single external camera there are no offenders yet.
                Assert.Empty(CameraPolicyEnforcer.OffendersNow(true));

                Register(undo, "Test Integrated Camera", "usb#vid_04f2&pid_b604&mi_00#6&11aa22bb&0&0000", 0x0, "{00000000-0000-0000-FFFF-FFFFFFFFFFFF}");
                Register(undo, "Test Virtual Camera", "root#image#0000", null, null);
                // Once more cameras arrive, the external one and the one without enumeration data
                // are flagged, and the all-F-container camera is not. The names are sorted so the
                // check does not depend on listing order.
                Assert.Equal(new[] { "Test External Webcam", "Test Virtual Camera" },
                    CameraPolicyEnforcer.OffendersNow(true).Select(d => d.Name).OrderBy(n => n));

                // Allow-list matching ignores case, so the lower-case entry clears the external
                // camera.
                SEBSettings.allowedCameras = new List<string> { "test external webcam" };
                Assert.Equal("Test Virtual Camera", CameraPolicyEnforcer.OffendersNow(true).Single().Name);

                // One recheck with no delay keeps CandidateCleared from waiting. It still returns
                // false, and the callback is shown only the remaining offender.
                SEBSettings.cameraRecheckAttempts = 1;
                SEBSettings.cameraRecheckDelaySeconds = 0;
                var shown = new List<string>();
                Assert.False(CameraPolicyEnforcer.CandidateCleared(shown.Add));
                Assert.Equal(new[] { "Test Virtual Camera" }, shown);
            }
            finally
            {
                // Keys are deleted in reverse order of creation so each child goes before its
                // parent, then all saved settings are restored.
                undo.Reverse();
                undo.ForEach(u => u());
                SEBSettings.allowedCameras = allowed;
                SEBSettings.cameraRecheckAttempts = attempts;
                SEBSettings.cameraRecheckDelaySeconds = delay;
                SEBSettings.multipleCameraNames = names;
            }
        }

        /// <summary>
        /// Without plug-and-play backing a device is virtual regardless of the rest, and SWD is
        /// virtual too. An empty enumerator, or USB with unknown removability, gives unknown. The
        /// all-F container makes even a removable USB device built-in, and so does the PCI bus.
        /// Only removable USB without that container is external.
        /// </summary>
        [Theory]
        [InlineData(false, null, null, null, CameraOrigin.Virtual)]
        [InlineData(true, "SWD", true, null, CameraOrigin.Virtual)]
        [InlineData(true, "", true, null, CameraOrigin.Unknown)]
        [InlineData(true, "USB", true, "{00000000-0000-0000-ffff-ffffffffffff}", CameraOrigin.BuiltIn)]
        [InlineData(true, "PCI", true, null, CameraOrigin.BuiltIn)]
        [InlineData(true, "USB", null, null, CameraOrigin.Unknown)]
        [InlineData(true, "USB", true, null, CameraOrigin.ExternalRemovable)]
        [InlineData(true, "USB", false, null, CameraOrigin.BuiltIn)]
        public void OriginComesFromBusContainerAndRemovability(bool pnp, string enumerator, bool? removable, string container, CameraOrigin origin)
        {
            var device = new CameraDevice { Name = "Integrated Camera", HasPnpBacking = pnp, Enumerator = enumerator, IsRemovable = removable, ContainerId = container };
            Assert.Equal(origin, CameraDeviceInventory.Classify(device));
        }
    }
}
