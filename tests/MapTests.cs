/*
 * Tests for installing a server map ZIP into a JourneyMap save, refusing ZIPs that are not plain
 * Overworld tiles, putting the old map back when a copy fails, choosing which save to install
 * into, finding the game folders of each launcher, and opening the map form. The static
 * constructor loads the maps assembly into Program.Maps and reads MapSet.WorldId from it. Saves
 * are named from the host prefix and that id, so ServerMaps.Find picks them out. Types inside that
 * assembly, such as Profiles, are reached by reflection, and Install failures are expected to
 * arrive wrapped in TargetInvocationException. Each test builds its profiles and ZIPs in fresh
 * temp folders.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests point the program at made-up folders and sites through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeRen {
    public class MapTests {
        /// <summary>
        /// Suffix that marks the server world in a save folder name; every Save call below that
        /// should be found appends it.
        /// </summary>
        static readonly string WorldId;
        /// <summary>
        /// Runs before any test, so Program.Maps is loaded before ServerMaps, Profiles or
        /// Program.Map is used; WorldId is read as the raw value of a const field.
        /// </summary>
        static MapTests() {
            Program.Maps = Program.LoadMaps();
            WorldId = (string)Program.Maps.GetType("MemberMaps.MapSet").GetField("WorldId", Program.Any).GetRawConstantValue();
        }

        /// <summary>
        /// Each call gives a new folder named from a GUID in "N" form (32 hex digits), so tests
        /// never share files; nothing here deletes these folders.
        /// </summary>
        internal static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telnelor-" + Guid.NewGuid().ToString("N"))).FullName; }
        /// <summary>
        /// Parent folders are created first, so deep paths such as a tile under overworld/day work;
        /// returns the path so calls can be nested.
        /// </summary>
        static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
        /// <summary>
        /// Each entry's content is its own name, so a test can tell which entry ended up where,
        /// e.g. the tile at day/0,0.png must then read "overworld/day/0,0.png". The file is always
        /// map.zip, which the form test relies on, and ZipArchiveMode.Create fails if it already
        /// exists, so each call needs a new folder. Duplicate entry names are allowed, which the
        /// failed-copy test uses.
        /// </summary>
        static string Zip(string folder, params string[] entries) {
            var path = Path.Combine(folder, "map.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries) using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
            return path;
        }
        // A profile with one JourneyMap save that holds an old tile and a waypoint.
        static string Save(string profile, string name) {
            // Save folders live under PROFILE/journeymap/data/mp/NAME; backups are expected one
            // level up, directly in PROFILE/journeymap.
            var save = Path.Combine(profile, "journeymap", "data", "mp", name);
            Write(Path.Combine(save, "overworld", "day", "0,0.png"), "old");
            Write(Path.Combine(save, "waypoints", "home.json"), "waypoint");
            return save;
        }
        /// <summary>
        /// Single throws unless Find returns exactly one destination, so each test that uses it
        /// must leave only one matching save in the profile.
        /// </summary>
        static MapDestination Only(string profile) { return ServerMaps.Find(new Choice { Name = "Fabric", Root = profile }).Single(); }

        [Fact]
        public void InstallReplacesTheOverworldKeepsWaypointsAndBacksUpTheOldMap() {
            var profile = Temp(); var save = Save(profile, "telnelor~example_" + WorldId);
            // Three tiles across the day, topo and numbered folders, one of them with the same
            // path as the old tile.
            var zip = Zip(Temp(), "overworld/day/0,0.png", "overworld/topo/0,0.png", "overworld/0/1,2.png");
            var reports = new System.Collections.Generic.List<int>();
            var backup = ServerMaps.Install(zip, Only(profile), (percent, text) => reports.Add(percent));
            // The old tile is overwritten with the ZIP's tile, and exactly three files under
            // overworld show that nothing else from the old map stays.
            Assert.Equal("overworld/day/0,0.png", File.ReadAllText(Path.Combine(save, "overworld", "day", "0,0.png")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(save, "overworld"), "*", SearchOption.AllDirectories).Length);
            Assert.Equal("waypoint", File.ReadAllText(Path.Combine(save, "waypoints", "home.json")));
            // The backup holds the old overworld's contents directly (day/0,0.png, not
            // overworld/day/0,0.png) and sits beside data in the journeymap folder.
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "day", "0,0.png")));
            Assert.Equal(Path.Combine(profile, "journeymap"), Path.GetDirectoryName(backup));
            // Only overworld and waypoints remain, so no working folder is left inside the save.
            Assert.Equal(new[] { "overworld", "waypoints" }, Directory.GetDirectories(save).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(100, reports.Last());
        }

        /// <summary>
        /// Each bad entry is paired with a fragment that the refusal message must contain.
        /// </summary>
        [Theory]
        [InlineData("overworld/../../escape.png", "climbs out")]
        [InlineData("/overworld/day/0,0.png", "rooted")]
        [InlineData("readme.txt", "outside overworld/")]
        [InlineData("overworld/day/notes.txt", "no Overworld tile")]
        public void AMapThatIsNotPlainOverworldTilesIsRefusedAndTheSaveStays(string entry, string why) {
            var profile = Temp(); var save = Save(profile, "telnelor~example_" + WorldId);
            // The refusal comes out as the InnerException of a TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => ServerMaps.Install(Zip(Temp(), entry), Only(profile), (percent, text) => { })).InnerException;
            Assert.IsType<InvalidDataException>(error);
            Assert.Contains(why, error.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(save, "overworld", "day", "0,0.png")));
            // Only data remains under journeymap, so a refused ZIP leaves no backup behind.
            Assert.Equal(new[] { "data" }, Directory.GetDirectories(Path.Combine(profile, "journeymap")).Select(Path.GetFileName));
        }

        [Fact]
        public void AFailedCopyPutsTheOldMapBack() {
            var profile = Temp(); var save = Save(profile, "telnelor~example_" + WorldId);
            // The same entry name given twice is expected to make Install fail with an
            // IOException, after which the save and the journeymap folder must look as they did
            // before.
            var zip = Zip(Temp(), "overworld/day/0,0.png", "overworld/day/0,0.png");
            Assert.IsAssignableFrom<IOException>(Assert.Throws<TargetInvocationException>(() => ServerMaps.Install(zip, Only(profile), (percent, text) => { })).InnerException);
            Assert.Equal("old", File.ReadAllText(Path.Combine(save, "overworld", "day", "0,0.png")));
            Assert.Equal(new[] { "overworld", "waypoints" }, Directory.GetDirectories(save).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "data" }, Directory.GetDirectories(Path.Combine(profile, "journeymap")).Select(Path.GetFileName));
        }

        [Fact]
        public void FindPrefersTheServerWorldThenTheSavesThatNameAWorld() {
            var profile = Temp();
            // Neither of these is returned by Find: the first has no world suffix, and the second
            // has a different host before it.
            Save(profile, "telnelor~example"); Save(profile, "elsewhere~example_" + WorldId);
            var others = new[] { "telnelor.example_11111111-2222-3333-4444-555555555555", "telnelor~example~25565_66666666~7777~8888~9999~000000000000" };
            foreach (var name in others) Save(profile, name);
            // The suffix is upper-cased, so matching the world id must ignore case.
            var world = Path.GetFileName(Save(profile, "telnelor~example_" + WorldId.ToUpperInvariant()));
            var target = Only(profile);
            Assert.Equal(world, Path.GetFileName(target.Folder));
            // A null Detail marks the exact server world; fallback saves carry their folder name
            // as Detail.
            Assert.Null(target.Detail);
            // With the server world gone, Find falls back to the other saves that end in an id, in
            // the order of others.
            Directory.Delete(target.Folder, true);
            var found = ServerMaps.Find(target.Profile);
            Assert.Equal(others, found.Select(t => t.Detail));
        }

        [Fact]
        public void DiscoverFindsTheGameFoldersOfEachLauncher() {
            var appData = Temp(); var home = Temp();
            var fabric = Directory.CreateDirectory(Path.Combine(home, "Games", "Fabric")).FullName;
            // Profile a has an existing gameDir and is listed under its own name; b has no gameDir
            // and c points to a folder that is missing, and neither appears. Backslashes are
            // doubled because the path sits inside a JSON string.
            Write(Path.Combine(appData, ".minecraft", "launcher_profiles.json"), "{\"profiles\":{\"a\":{\"name\":\"Fabric 26.2\",\"gameDir\":\"" + fabric.Replace("\\", "\\\\") + "\"},\"b\":{\"name\":\"Latest release\"},\"c\":{\"name\":\"Gone\",\"gameDir\":\"gone\"}}}");
            Directory.CreateDirectory(Path.Combine(home, "curseforge", "minecraft", "Instances", "TelneLor"));
            Directory.CreateDirectory(Path.Combine(appData, "PrismLauncher", "instances", "Prism", ".minecraft"));
            // A Prism instance without a .minecraft folder is left out, and for Prism the listed
            // root is that .minecraft folder, not the instance folder.
            Directory.CreateDirectory(Path.Combine(appData, "PrismLauncher", "instances", "Empty"));
            Directory.CreateDirectory(Path.Combine(appData, "ModrinthApp", "profiles", "Modrinth"));
            // Profiles is internal to the maps assembly, so Discover and the Name and Root fields
            // are reached by reflection; the expected order is the default launcher, its profiles,
            // then CurseForge, Prism and Modrinth.
            var found = ((IEnumerable)Program.Maps.GetType("MemberMaps.Profiles").GetMethod("Discover", Program.Any).Invoke(null, new object[] { appData, home })).Cast<object>()
                .Select(p => p.GetType().GetField("Name", Program.Any).GetValue(p) + "=" + p.GetType().GetField("Root", Program.Any).GetValue(p));
            Assert.Equal(new[] {
                "Minecraft Launcher=" + Path.Combine(appData, ".minecraft"), "Fabric 26.2=" + fabric,
                "TelneLor=" + Path.Combine(home, "curseforge", "minecraft", "Instances", "TelneLor"),
                "Prism=" + Path.Combine(appData, "PrismLauncher", "instances", "Prism", ".minecraft"),
                "Modrinth=" + Path.Combine(appData, "ModrinthApp", "profiles", "Modrinth") }, found);
        }

        /// <summary>
        /// Flattens the control tree depth first, each parent before its children, so a search can
        /// find nested labels and combo boxes.
        /// </summary>
        static Control[] All(Control control) { return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }

        [Fact]
        public void TheMapFormOpensWithTheZipAndListsTheServerSave() {
            var appData = Temp();
            // The save below is created under XDG_CONFIG_HOME/.minecraft, and the form is expected
            // to list it as the Minecraft Launcher's; the variable is process-wide, so it is
            // cleared in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try {
                Save(Path.Combine(appData, ".minecraft"), "telnelor~example_" + WorldId);
                using (var form = Program.Map(Zip(Temp(), "overworld/day/0,0.png"))) {
                    var targets = All(form).OfType<ComboBox>().Single();
                    // The item text joins the profile name and the server host with two spaces on
                    // each side of the slash.
                    Assert.Equal("Minecraft Launcher  /  " + ServerMaps.Host, targets.SelectedItem.ToString());
                    Assert.Contains(All(form), c => c.Text == "Selected map: map.zip");
                }
                // A file that is not a ZIP leaves the form asking for the map instead of naming
                // it.
                using (var form = Program.Map(Write(Path.Combine(Temp(), "map.txt"), "not a map")))
                    Assert.Contains(All(form), c => c.Text == "Choose the map ZIP downloaded from the server.");
            } finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
        }
    }
}
