/*
 * Checks that capabilities are read from a native image's import table, and that anything else is
 * reported as not inspected, with a reason. SmallPeImage hand-builds a minimal image that the test
 * writes to a temp file. The test then probes its own managed assembly, a plain text file and a
 * path that does not exist.
 */
using System;
using System.IO;
using System.Text;
using SebWindowsClient.ProcessUtils;
using Xunit;

namespace SebWindowsClient.Tests
{
    public class CapabilityTests
    {
        // A PE32 image with one section (RVA 0x1000 at file offset 0x200) holding one import
        // descriptor: user32.dll with SendInput and BitBlt.
        private static byte[] SmallPeImage()
        {
            var image = new byte[0x400];
            Action<int, int> put32 = (offset, value) => BitConverter.GetBytes(value).CopyTo(image, offset);
            Action<int, short> put16 = (offset, value) => BitConverter.GetBytes(value).CopyTo(image, offset);
            Action<int, string> putText = (offset, text) => Encoding.ASCII.GetBytes(text).CopyTo(image, offset);
            // Maps a section address to a file offset. The single section starts at 0x1000 in
            // memory and at 0x200 on disk, so 0x1040 lands at 0x240.
            Func<int, int> file = rva => rva - 0x1000 + 0x200;

            putText(0, "MZ");
            // The pointer at 0x3C leads to the PE signature at 0x40. The 20-byte file header
            // follows at 0x44, and the optional header at 0x58.
            put32(0x3C, 0x40);
            putText(0x40, "PE");
            put16(0x44, 0x14C);        // machine
            put16(0x46, 1);            // sections
            put16(0x54, 0xE0);         // optional header size
            put16(0x58, 0x10B);        // PE32
            // Data directories start 96 bytes into a PE32 optional header and take 8 bytes each,
            // so the import directory, the second entry, sits 104 bytes in.
            put32(0x58 + 92, 16);      // data directories
            put32(0x58 + 96 + 8, 0x1000); // import directory RVA
            put32(0x58 + 96 + 12, 40);
            // The section table follows the optional header, whose size was set to 0xE0 above.
            int section = 0x58 + 0xE0;
            put32(section + 8, 0x200);  // virtual size
            put32(section + 12, 0x1000); // virtual address
            put32(section + 16, 0x200); // raw size
            put32(section + 20, 0x200); // raw pointer

            // The lookup table and the address table both point at 0x1040. Its two entries give
            // name records at 0x1090 and 0x10A0, each name starting two bytes in, after the hint.
            // The zeroed entry that follows ends the list.
            put32(file(0x1000), 0x1040);      // original first thunk
            put32(file(0x1000) + 12, 0x1080); // module name
            put32(file(0x1000) + 16, 0x1040); // first thunk
            put32(file(0x1040), 0x1090);
            put32(file(0x1044), 0x10A0);
            putText(file(0x1080), "user32.dll");
            putText(file(0x1090) + 2, "SendInput");
            putText(file(0x10A0) + 2, "BitBlt");
            return image;
        }

        [Fact]
        public void ImportTableNamesTheCapabilities()
        {
            string pe = Path.GetTempFileName();
            string text = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(pe, SmallPeImage());
                ImageCapabilities capabilities = ImageCapabilityInspector.Inspect(pe);
                Assert.True(capabilities.Inspected);
                Assert.True(capabilities.Has("input-injection"));
                Assert.True(capabilities.Has("screen-capture"));
                // Neither import maps to desktop-attach, so it is absent.
                Assert.False(capabilities.Has("desktop-attach"));

                // The test assembly itself is managed and must be refused as such.
                ImageCapabilities managed = ImageCapabilityInspector.Inspect(typeof(CapabilityTests).Assembly.Location);
                Assert.False(managed.Inspected);
                Assert.Contains("managed assembly", managed.NotInspectedReason);

                File.WriteAllText(text, new string('x', 200));
                ImageCapabilities notPe = ImageCapabilityInspector.Inspect(text);
                Assert.False(notPe.Inspected);
                Assert.Contains("no MZ", notPe.NotInspectedReason);

                ImageCapabilities missing = ImageCapabilityInspector.Inspect(pe + ".missing");
                Assert.False(missing.Inspected);
                Assert.Equal("image not found on disk", missing.NotInspectedReason);
            }
            finally
            {
                File.Delete(pe);
                File.Delete(text);
            }
        }
    }
}
