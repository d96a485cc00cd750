/*
 * Finds the JourneyMap multiplayer save folders for one server host inside a profile and hands a
 * chosen one to an install routine reached by reflection. Find resolves the profile's multiplayer
 * root, keeps only subfolders whose names fit the host pattern, narrows them to the current world
 * when possible and labels them for display. Install checks a destination the same way again, then
 * builds the Profile and Choice objects that the reflected Transfer.Install expects and returns
 * the Backup value it reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalmeRen
{
    internal sealed class MapDestination
    {
        internal Choice Profile;
        internal string Folder;
        internal string Detail;
        public override string ToString()
        {
            // Detail is left null when only one destination exists, so the label then shows just
            // the profile and host.
            return Profile.Name + "  /  " + ServerMaps.Host + (Detail == null ? "" : "  /  " + Detail);
        }
    }

    internal static class ServerMaps
    {
        internal const string Host = "telnelor.example";
        /// <summary>
        /// Accepts the host with "~" or "." before its last part, an optional "~25565" suffix and
        /// an optional "_" plus a GUID whose four separators must all be the same "-" or "~".
        /// </summary>
        private static readonly Regex ServerFolder = new Regex(
            @"\A(?:telnelor~example|telnelor\.example)(?:~25565)?(?:_(?<id>[0-9a-f]{8}(?<sep>[-~])[0-9a-f]{4}\k<sep>[0-9a-f]{4}\k<sep>[0-9a-f]{4}\k<sep>[0-9a-f]{12}))?\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static string MultiplayerRoot(Choice profile)
        {
            return Path.GetFullPath(Path.Combine(profile.Root, "journeymap", "data", "mp"));
        }
        /// <summary>
        /// Walks the path and every ancestor and fails on the first one that is missing or is a
        /// reparse point such as a link or junction.
        /// </summary>
        private static bool PlainDirectory(string path)
        {
            for (var info = new DirectoryInfo(path); info != null; info = info.Parent)
            {
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        internal static List<MapDestination> Find(Choice profile)
        {
            List<MapDestination> saves = new List<MapDestination>();
            string root = MultiplayerRoot(profile);
            if (!PlainDirectory(root)) return saves;
            // Reads WorldId as a compile-time constant via GetRawConstantValue, so that field must
            // be a literal.
            string currentWorld = (string)Program.Maps.GetType("MemberMaps.MapSet").GetField("WorldId", Program.Any).GetRawConstantValue();
            try
            {
                foreach (string folder in Directory.EnumerateDirectories(root, "telnelor*"))
                {
                    Match match = ServerFolder.Match(Path.GetFileName(folder));
                    if (!match.Success || !PlainDirectory(folder)) continue;
                    string id = match.Groups["id"].Value.Replace('~', '-');
                    saves.Add(new MapDestination { Profile = profile, Folder = folder, Detail = id.Length == 0 ? null : id });
                }
            }
            catch (UnauthorizedAccessException) { return new List<MapDestination>(); }
            catch (DirectoryNotFoundException) { return new List<MapDestination>(); }
            // If any folder's GUID equals the current world, only those are kept; otherwise
            // folders without a GUID are dropped whenever some folder has one.
            List<MapDestination> current = saves.Where(delegate(MapDestination target)
                {
                    return string.Equals(target.Detail, currentWorld, StringComparison.OrdinalIgnoreCase);
                }).ToList();
            if (current.Count > 0)
            {
                saves = current;
            }
            else if (saves.Any(delegate(MapDestination target) { return target.Detail != null; }))
            {
                saves.RemoveAll(delegate(MapDestination target) { return target.Detail == null; });
            }
            // With one result the label is cleared; with several, each label becomes its folder
            // name so the entries can be told apart.
            if (saves.Count == 1)
            {
                saves[0].Detail = null;
            }
            else foreach (MapDestination target in saves) target.Detail = Path.GetFileName(target.Folder);
            return saves.OrderBy(delegate(MapDestination target) { return target.Folder; }, StringComparer.OrdinalIgnoreCase).ToList();
        }
        internal static string Install(string source, MapDestination target, Action<int, string> report)
        {
            string folder = Path.GetFullPath(target.Folder);
            // The folder is checked again here and must be a direct child of the multiplayer root.
            if (!string.Equals(Path.GetDirectoryName(folder), MultiplayerRoot(target.Profile), StringComparison.OrdinalIgnoreCase) ||
                !ServerFolder.IsMatch(Path.GetFileName(folder)) ||
                !PlainDirectory(folder))
            {
                throw new InvalidDataException("Choose an existing JourneyMap save for " + Host + ".");
            }
            Type profileType = Program.Maps.GetType("MemberMaps.Profile");
            // The true argument lets CreateInstance use a non-public parameterless constructor.
            object profile = Activator.CreateInstance(profileType, true);
            profileType.GetField("Name", Program.Any).SetValue(profile, target.Profile.Name);
            profileType.GetField("Root", Program.Any).SetValue(profile, target.Profile.Root);
            Type choiceType = Program.Maps.GetType("MemberMaps.Choice");
            object choice = Activator.CreateInstance(choiceType, true);
            choiceType.GetField("Profile", Program.Any).SetValue(choice, profile);
            choiceType.GetField("Folder", Program.Any).SetValue(choice, folder);
            choiceType.GetField("Multiplayer", Program.Any).SetValue(choice, true);
            object result = Program.Maps.GetType("MemberMaps.Transfer").GetMethod("Install", Program.Any).Invoke(null, new object[] { source, choice, report });
            return (string)result.GetType().GetField("Backup", Program.Any).GetValue(result);
        }
    }
}
