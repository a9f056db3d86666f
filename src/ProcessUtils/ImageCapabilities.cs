/*
 * Holds the result of inspecting one executable: which capability groups its imports reach, up to
 * three example symbols per group, whether the image was read at all, and its version strings. The
 * inspector fills Groups through Add and sets Inspected, and Describe and DisplayName turn the
 * result into text.
 */
using System;
using System.Collections.Generic;

namespace SebWindowsClient.ProcessUtils
{
    // The capability groups one executable's static import table reaches, plus version
    // resource strings a policy entry can be recognised by. Inspected is false when the
    // image could not be read, which is never the same thing as no imports found.

    internal class ImageCapabilities
    {
        /// <summary>
        /// Limits only the stored examples. A group's key is created on its first Add and stays
        /// present however many further examples are dropped.
        /// </summary>
        private const Int32 MaxExamplesPerGroup = 3;

        public String ImagePath;
        public Boolean Inspected;
        public String NotInspectedReason;
        public Boolean IsManagedAssembly;
        public String ProductName;
        public String CompanyName;
        public String FileDescription;

        /// <summary>
        /// Keys are compared ordinally, so group names match only with exact case. Has and Describe
        /// report whether a key exists, not how many examples it holds.
        /// </summary>
        public readonly Dictionary<String, List<String>> Groups =
            new Dictionary<String, List<String>>(StringComparer.Ordinal);

        internal static ImageCapabilities NotInspected(String reason)
        {
            return new ImageCapabilities { Inspected = false, NotInspectedReason = reason };
        }

        internal void Add(String group, String example)
        {
            List<String> examples;
            if (!Groups.TryGetValue(group, out examples))
            {
                examples = new List<String>();
                Groups[group] = examples;
            }
            // For example, after three distinct examples a fourth is dropped, and an example
            // already stored is never added a second time.
            if (examples.Count < MaxExamplesPerGroup && !examples.Contains(example)) examples.Add(example);
        }

        internal Boolean Has(String group)
        {
            return Groups.ContainsKey(group);
        }

        internal List<String> GroupNames()
        {
            return new List<String>(Groups.Keys);
        }

        internal String Describe()
        {
            if (!Inspected)
            {
                return "capabilities unread (" + (NotInspectedReason ?? "unknown") + ")";
            }
            // This line is only reached when Inspected is true, so an empty set means the image
            // was read and nothing matched.
            if (Groups.Count == 0) return "no remote-control capability imported";
            return String.Join(", ", GroupNames().ToArray());
        }

        internal String DisplayName()
        {
            if (!String.IsNullOrEmpty(ProductName)) return ProductName;
            if (!String.IsNullOrEmpty(FileDescription)) return FileDescription;
            // Returns null when neither string is set. CompanyName is never used as a fallback
            // here.
            return null;
        }
    }

    internal class ImportedSymbol
    {
        public String ModuleName;
        public String FunctionName;

        public String Describe()
        {
            if (String.IsNullOrEmpty(FunctionName)) return ModuleName;
            return String.IsNullOrEmpty(ModuleName) ? FunctionName : ModuleName + "!" + FunctionName;
        }
    }
}
