using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SebWindowsClient.ProcessUtils
{
    // Reads a PE image's import table and nothing else from the file. The image is never
    // loaded and never executed - it is a byte source this only parses.
    //
    // "Could not be read" must never read as "no imports":
    //   - every field a count can index is range-checked, and every section and entry is
    //     resolved through the section table; an RVA that falls outside every section, or a
    //     walk that runs off the end of the file, is treated as end of table, never followed;
    //   - the walk is hard-capped on modules and on symbols, and a walk that hits a cap is
    //     reported as unreadable rather than as a partial list;
    //   - the reader reads at most 64 MB, read-only;
    //   - an ordinal import has no function name, but the module it sits in is a signal of
    //     its own, so it is still reported by module.

    internal static class PeImportReader
    {
        // Hard caps. A real import directory is tens of modules and hundreds of symbols;
        // these are orders of magnitude beyond that.
        private const Int64 MaxImageBytes = 64L * 1024 * 1024;
        private const Int32 MaxModules = 256;
        private const Int32 MaxSymbolsTotal = 20000;
        private const Int32 MaxSymbolsPerModule = 8192;
        private const Int32 MaxStringLength = 256;
        private const Int32 MaxSections = 96;
        private const Int32 MaxUnresolvedRvas = 16;

        internal static List<ImportedSymbol> ReadImports(String imagePath, out String failureReason)
        {
            bool isManagedAssembly;
            return ReadImports(imagePath, out failureReason, out isManagedAssembly);
        }

        internal static List<ImportedSymbol> ReadImports(String imagePath, out String failureReason, out Boolean isManagedAssembly)
        {
            bool truncated;
            return ReadImports(imagePath, out failureReason, out isManagedAssembly, out truncated);
        }

        // truncated is set when the walk stopped at a hard cap with entries still there.
        internal static List<ImportedSymbol> ReadImports(String imagePath, out String failureReason, out Boolean isManagedAssembly, out Boolean truncated)
        {
            failureReason = null;
            isManagedAssembly = false;
            truncated = false;

            Byte[] bytes;
            try
            {
                FileInfo info = new FileInfo(imagePath);
                if (!info.Exists)
                {
                    failureReason = "image not found";
                    return null;
                }
                if (info.Length > MaxImageBytes)
                {
                    failureReason = "image larger than " + MaxImageBytes / (1024 * 1024) + " MB";
                    return null;
                }
                if (info.Length < 0x40)
                {
                    failureReason = "image too small to be a PE";
                    return null;
                }

                using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    bytes = new Byte[info.Length];
                    Int32 read = 0;
                    while (read < bytes.Length)
                    {
                        Int32 chunk = stream.Read(bytes, read, bytes.Length - read);
                        if (chunk <= 0) break;
                        read += chunk;
                    }
                    if (read < bytes.Length) Array.Resize(ref bytes, read);
                }
            }
            catch (Exception ex)
            {
                failureReason = "could not read image (" + ex.GetType().Name + ")";
                return null;
            }

            Buffer buffer = new Buffer(bytes);
            try
            {
                return Parse(buffer, out failureReason, out isManagedAssembly, out truncated);
            }
            catch (Exception ex)
            {
                // Structurally corrupt in a way none of the bounds checks anticipated.
                failureReason = "malformed PE (" + ex.GetType().Name + ")";
                return null;
            }
        }

        private static List<ImportedSymbol> Parse(Buffer buffer, out String failureReason, out Boolean isManagedAssembly, out Boolean truncated)
        {
            failureReason = null;
            isManagedAssembly = false;
            truncated = false;

            if (buffer.ReadUInt16(0x00) != 0x5A4D)
            {
                failureReason = "not a PE image (no MZ)";
                return null;
            }

            Int32 peOffset = buffer.ReadInt32(0x3C);
            if (peOffset <= 0 || !buffer.Fits(peOffset, 24))
            {
                failureReason = "bad e_lfanew";
                return null;
            }
            if (buffer.ReadUInt32(peOffset) != 0x00004550)
            {
                failureReason = "not a PE image (no PE signature)";
                return null;
            }

            Int32 fileHeader = peOffset + 4;
            Int32 sectionCount = buffer.ReadUInt16(fileHeader + 2);
            Int32 optionalHeaderSize = buffer.ReadUInt16(fileHeader + 16);
            if (sectionCount <= 0 || sectionCount > MaxSections)
            {
                failureReason = "implausible section count";
                return null;
            }

            Int32 optionalHeader = fileHeader + 20;
            if (optionalHeaderSize < 2 || !buffer.Fits(optionalHeader, optionalHeaderSize))
            {
                failureReason = "bad optional header size";
                return null;
            }

            Int32 magic = buffer.ReadUInt16(optionalHeader);
            Boolean pe32Plus;
            if (magic == 0x010B) pe32Plus = false;
            else if (magic == 0x020B) pe32Plus = true;
            else
            {
                failureReason = "unknown optional header magic";
                return null;
            }

            // The data directories start after the fixed optional header fields.
            Int32 dataDirectoryBase = optionalHeader + (pe32Plus ? 112 : 96);
            Int32 declaredDirectories = buffer.ReadInt32(optionalHeader + (pe32Plus ? 108 : 92));
            if (declaredDirectories < 2) return new List<ImportedSymbol>(); // no import directory entry

            Int32 importRva = buffer.ReadInt32(dataDirectoryBase + 8);
            Int32 clrRva = declaredDirectories >= 15 ? buffer.ReadInt32(dataDirectoryBase + 112) : 0;
            Int32 sectionHeaders = optionalHeader + optionalHeaderSize;

            List<Section> sections = ReadSections(buffer, sectionHeaders, sectionCount);

            // A managed assembly's own native imports table is a stub. Reported, so the
            // caller does not take an empty table for a clean one.
            if (clrRva != 0)
            {
                isManagedAssembly = IsPlausibleClrHeader(buffer, sections, clrRva);
            }

            if (importRva <= 0) return new List<ImportedSymbol>(); // no imports at all, which is fine
            if (sections.Count == 0) { failureReason = "no readable sections"; return null; }

            Int32 importOffset = RvaToOffset(sections, importRva);
            if (importOffset < 0)
            {
                failureReason = "import directory RVA outside every section";
                return null;
            }

            List<ImportedSymbol> surface = WalkDescriptors(buffer, sections, importOffset, pe32Plus, out truncated);
            if (truncated)
            {
                failureReason = "import table exceeded the walk ceiling; the list would be partial";
                return null;
            }
            return surface;
        }

        // The CLR header starts with its own size, 72, followed by the major runtime version.
        private static Boolean IsPlausibleClrHeader(Buffer buffer, List<Section> sections, Int32 clrRva)
        {
            Int32 clrOffset = RvaToOffset(sections, clrRva);
            if (clrOffset < 0 || !buffer.Fits(clrOffset, 16)) return false;
            if (buffer.ReadInt32(clrOffset) != 72) return false;

            Int32 majorRuntimeVersion = buffer.ReadUInt16(clrOffset + 4);
            return majorRuntimeVersion >= 2 && majorRuntimeVersion <= 8;
        }

        private static List<ImportedSymbol> WalkDescriptors(Buffer buffer, List<Section> sections, Int32 importOffset, Boolean pe32Plus, out Boolean truncated)
        {
            truncated = false;
            List<ImportedSymbol> surface = new List<ImportedSymbol>();
            Int32 symbolsTotal = 0;
            Int32 unresolvedThunks = 0;

            for (Int32 descriptor = 0; descriptor <= MaxModules; descriptor++)
            {
                if (descriptor == MaxModules) { truncated = true; return surface; }

                Int32 offset = importOffset + descriptor * 20;
                if (!buffer.Fits(offset, 20)) break;

                Int32 originalFirstThunk = buffer.ReadInt32(offset + 0);
                Int32 nameRva = buffer.ReadInt32(offset + 12);
                Int32 firstThunk = buffer.ReadInt32(offset + 16);

                // The all-zero descriptor is the table terminator.
                if (originalFirstThunk == 0 && nameRva == 0 && firstThunk == 0) break;

                String moduleName = ReadStringAtRva(buffer, sections, nameRva);
                Int32 thunkRva = originalFirstThunk != 0 ? originalFirstThunk : firstThunk;
                if (thunkRva == 0) continue;

                Int32 thunkOffset = RvaToOffset(sections, thunkRva);
                if (thunkOffset < 0) continue;

                Int32 entrySize = pe32Plus ? 8 : 4;
                for (Int32 entry = 0; entry <= MaxSymbolsPerModule; entry++)
                {
                    if (entry == MaxSymbolsPerModule) { truncated = true; return surface; }

                    Int32 entryOffset = thunkOffset + entry * entrySize;
                    if (!buffer.Fits(entryOffset, entrySize)) break;

                    UInt64 thunk = pe32Plus ? buffer.ReadUInt64(entryOffset) : buffer.ReadUInt32(entryOffset);
                    if (thunk == 0) break; // thunk list terminator

                    if (symbolsTotal >= MaxSymbolsTotal) { truncated = true; return surface; }
                    symbolsTotal++;

                    UInt64 ordinalFlag = pe32Plus ? 0x8000000000000000UL : 0x80000000UL;
                    if ((thunk & ordinalFlag) != 0)
                    {
                        // Imported by ordinal: no name to read, but the module still says a
                        // great deal about what the binary reaches.
                        surface.Add(new ImportedSymbol { ModuleName = moduleName });
                        continue;
                    }

                    Int32 nameOffset = RvaToOffset(sections, (Int32)(thunk & 0x7FFFFFFFUL));
                    if (nameOffset < 0)
                    {
                        // A name RVA outside every section is skipped; too many of them end
                        // the walk as truncated.
                        unresolvedThunks++;
                        if (unresolvedThunks > MaxUnresolvedRvas) { truncated = true; return surface; }
                        continue;
                    }

                    // The IMAGE_IMPORT_BY_NAME record is a 2-byte hint, then the name.
                    String functionName = buffer.ReadAsciiString(nameOffset + 2, MaxStringLength);
                    surface.Add(new ImportedSymbol { ModuleName = moduleName, FunctionName = functionName });
                }
            }

            return surface;
        }

        private static List<Section> ReadSections(Buffer buffer, Int32 offset, Int32 count)
        {
            List<Section> sections = new List<Section>();
            for (Int32 i = 0; i < count; i++)
            {
                Int32 sectionOffset = offset + i * 40;
                if (!buffer.Fits(sectionOffset, 40)) break;

                Int32 virtualSize = buffer.ReadInt32(sectionOffset + 8);
                Int32 virtualAddress = buffer.ReadInt32(sectionOffset + 12);
                Int32 rawSize = buffer.ReadInt32(sectionOffset + 16);
                Int32 rawPointer = buffer.ReadInt32(sectionOffset + 20);

                if (virtualAddress < 0 || rawPointer < 0 || rawSize < 0 || virtualSize < 0) continue;
                sections.Add(new Section
                {
                    VirtualAddress = virtualAddress,
                    Span = Math.Min(virtualSize == 0 ? rawSize : virtualSize, rawSize),
                    PointerToRawData = rawPointer,
                });
            }
            return sections;
        }

        private static Int32 RvaToOffset(List<Section> sections, Int32 rva)
        {
            if (rva < 0) return -1;
            foreach (Section section in sections)
            {
                if (section.Span <= 0) continue;
                if (rva < section.VirtualAddress || rva >= section.VirtualAddress + section.Span) continue;

                Int64 offset = (Int64)section.PointerToRawData + (rva - section.VirtualAddress);
                return offset > Int32.MaxValue ? -1 : (Int32)offset;
            }
            return -1;
        }

        private static String ReadStringAtRva(Buffer buffer, List<Section> sections, Int32 rva)
        {
            Int32 offset = RvaToOffset(sections, rva);
            return offset < 0 ? null : buffer.ReadAsciiString(offset, MaxStringLength);
        }

        private class Section
        {
            public Int32 VirtualAddress;
            public Int32 Span;
            public Int32 PointerToRawData;
        }

        // Bounds-checked reads over the whole file, so no caller has to repeat the
        // arithmetic and none of it can run off the end.
        private class Buffer
        {
            private readonly Byte[] bytes;

            internal Buffer(Byte[] bytes)
            {
                this.bytes = bytes ?? new Byte[0];
            }

            internal Boolean Fits(Int32 offset, Int32 length)
            {
                return offset >= 0 && length >= 0 && (Int64)offset + length <= bytes.Length;
            }

            internal UInt16 ReadUInt16(Int32 offset)
            {
                return Fits(offset, 2) ? BitConverter.ToUInt16(bytes, offset) : (UInt16)0;
            }

            internal UInt32 ReadUInt32(Int32 offset)
            {
                return Fits(offset, 4) ? BitConverter.ToUInt32(bytes, offset) : 0U;
            }

            internal UInt64 ReadUInt64(Int32 offset)
            {
                return Fits(offset, 8) ? BitConverter.ToUInt64(bytes, offset) : 0UL;
            }

            internal Int32 ReadInt32(Int32 offset)
            {
                return Fits(offset, 4) ? BitConverter.ToInt32(bytes, offset) : 0;
            }

            internal String ReadAsciiString(Int32 offset, Int32 maxLength)
            {
                if (offset < 0 || offset >= bytes.Length) return null;
                StringBuilder builder = new StringBuilder();
                for (Int32 i = 0; i < maxLength; i++)
                {
                    Int32 index = offset + i;
                    if (index >= bytes.Length) break;
                    Byte b = bytes[index];
                    if (b == 0) break;
                    if (b < 0x20 || b > 0x7E) return null; // not a name recognisably
                    builder.Append((Char)b);
                }
                return builder.Length == 0 ? null : builder.ToString();
            }
        }
    }
}
