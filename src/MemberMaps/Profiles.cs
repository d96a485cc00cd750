/*
 * Builds the list of game folders that exist on this machine. The default folder under appData
 * comes first, then each profile listed in its launcher_profiles.json, then each instance folder
 * of three other launcher layouts. Every candidate goes through Add, which drops folders that do
 * not exist and stores a full path, so callers only see real directories.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MemberMaps
{
    /// <summary>
    /// A display name paired with the full path of a game folder.
    /// </summary>
    internal sealed class Profile
    {
        internal string Name;
        internal string Root;
    }

    // The Minecraft game folders of the launchers members use: the default launcher and its
    // launcher_profiles.json, CurseForge, Prism Launcher and the Modrinth App.
    internal static class Profiles
    {
        internal static List<Profile> Discover(string appData, string userProfile)
        {
            List<Profile> found = new List<Profile>();
            string minecraft = Path.Combine(appData, ".minecraft");
            Add(found, "Minecraft Launcher", minecraft);
            string launcher = Path.Combine(minecraft, "launcher_profiles.json");
            if (File.Exists(launcher))
            {
                // A malformed file makes the serializer throw, and the exception leaves Discover.
                Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(launcher));
                object profiles;
                if (json != null && json.TryGetValue("profiles", out profiles) && profiles is Dictionary<string, object>)
                {
                    foreach (object entry in ((Dictionary<string, object>)profiles).Values)
                    {
                        Dictionary<string, object> profile = entry as Dictionary<string, object>;
                        object name, gameDir;
                        // Profiles without a string gameDir are skipped, while the name is
                        // optional.
                        if (profile == null || !profile.TryGetValue("gameDir", out gameDir) || !(gameDir is string)) continue;
                        profile.TryGetValue("name", out name);
                        // A relative gameDir is taken below the default folder; a rooted one
                        // replaces it, since Path.Combine keeps the second path when it is rooted.
                        string root = Path.Combine(minecraft, (string)gameDir);
                        // A missing or empty name falls back to the last folder of root, so
                        // gameDir "C:\Games\Pack" gives "Pack".
                        Add(found, string.IsNullOrEmpty(name as string) ? Path.GetFileName(root) : (string)name, root);
                    }
                }
            }
            AddEach(found, Path.Combine(userProfile, "curseforge", "minecraft", "Instances"), "");
            AddEach(found, Path.Combine(appData, "PrismLauncher", "instances"), "minecraft");
            // Both subfolder spellings are tried for each instance, and Add keeps only those that
            // exist.
            AddEach(found, Path.Combine(appData, "PrismLauncher", "instances"), ".minecraft");
            AddEach(found, Path.Combine(appData, "ModrinthApp", "profiles"), "");
            return found;
        }

        private static void Add(List<Profile> found, string name, string root)
        {
            if (Directory.Exists(root)) found.Add(new Profile { Name = name, Root = Path.GetFullPath(root) });
        }

        private static void AddEach(List<Profile> found, string instances, string game)
        {
            if (!Directory.Exists(instances)) return;
            // An empty game keeps the instance folder itself as root, because Path.Combine with ""
            // returns the first path.
            foreach (string instance in Directory.GetDirectories(instances)) Add(found, Path.GetFileName(instance), Path.Combine(instance, game));
        }
    }
}
