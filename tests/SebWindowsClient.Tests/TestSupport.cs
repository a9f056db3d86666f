using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The monitors keep static state: every test runs in one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SebWindowsClient.Tests
{
    internal static class TestSupport
    {
        /// <summary>The lines of SEB's log that contain the given text.</summary>
        internal static int LogLinesContaining(string text)
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecureExamBrowser", "SebClient.log");
            return File.Exists(log) ? File.ReadAllLines(log).Count(line => line.Contains(text)) : 0;
        }

        /// <summary>Creates a registry key; undo deletes the first key on its path that did not exist before.</summary>
        internal static RegistryKey CreateKey(RegistryKey root, string path, List<Action> undo)
        {
            string[] parts = path.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string ancestor = string.Join("\\", parts.Take(i));
                using (RegistryKey existing = root.OpenSubKey(ancestor))
                {
                    if (existing == null)
                    {
                        undo.Add(() => root.DeleteSubKeyTree(ancestor));
                        break;
                    }
                }
            }
            return root.CreateSubKey(path);
        }
    }
}
