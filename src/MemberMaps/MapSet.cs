/*
 * Reads a map package from either a folder or a ZIP archive and checks every file path before
 * anything is opened. The constructor walks all files, passes each relative name through Add,
 * which rejects unsafe or misplaced paths and stores the part below overworld/ in Files. Open then
 * streams a file by its index in Files. The archive stays open until Dispose, so Open works only
 * before that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MemberMaps
{
    // A TelneLor map: the Overworld's JourneyMap tiles under overworld/, in a ZIP or an unpacked folder.
    internal sealed class MapSet : IDisposable
    {
        // The JourneyMap world id of the TelneLor server world.
        internal const string WorldId = "7d3f9a2c-5b1e-4c8a-9f60-2e4b8d1c7a35";
        /// <summary>
        /// Full source path ending in one separator, so Substring(folder.Length) yields a relative
        /// name; null in ZIP mode.
        /// </summary>
        private readonly string folder;
        private readonly ZipArchive archive;
        /// <summary>
        /// Kept parallel to Files in ZIP mode: Add either stores the name or throws before
        /// entries.Add runs, so one index serves both lists.
        /// </summary>
        private readonly List<ZipArchiveEntry> entries = new List<ZipArchiveEntry>();
        // Each file's path below overworld/.
        internal readonly List<string> Files = new List<string>();

        internal MapSet(string source)
        {
            try
            {
                if (Directory.Exists(source))
                {
                    folder = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) Add(file.Substring(folder.Length));
                }
                else
                {
                    archive = ZipFile.OpenRead(source);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries end in a slash and would otherwise fail Add's
                        // empty-segment check.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
                        Add(entry.FullName);
                        entries.Add(entry);
                    }
                }
                // A package must hold at least one .png in any letter case; otherwise the catch
                // closes the archive and the exception leaves the constructor.
                if (!Files.Exists(delegate(string file) { return file.EndsWith(".png", StringComparison.OrdinalIgnoreCase); }))
                {
                    throw new InvalidDataException("The map holds no Overworld tile.");
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Add(string name)
        {
            string[] parts = name.Replace('\\', '/').Split('/');
            // An empty segment comes from a leading, trailing or doubled slash; a colon catches
            // drive letters.
            if (Path.IsPathRooted(name) || name.Contains(":") || Array.IndexOf(parts, "") >= 0)
            {
                throw new InvalidDataException("The map entry " + name + " is rooted.");
            }
            if (Array.IndexOf(parts, "..") >= 0) throw new InvalidDataException("The map entry " + name + " climbs out of the map.");
            if (parts.Length < 2 || parts[0] != "overworld") throw new InvalidDataException("The map entry " + name + " lies outside overworld/.");
            // For example "overworld/day/1.png" is stored as "day\1.png" on Windows.
            Files.Add(string.Join(Path.DirectorySeparatorChar.ToString(), parts, 1, parts.Length - 1));
        }

        internal Stream Open(int index)
        {
            return archive == null ? File.OpenRead(Path.Combine(folder, "overworld", Files[index])) : entries[index].Open();
        }

        public void Dispose()
        {
            if (archive != null) archive.Dispose();
        }
    }
}
