/*
 * Tests for the mod pack and installer updates, run against DownloadsSite: Site serves a fresh
 * folder on a free loopback port and points TELNELOR_ORIGIN at it. Each test publishes a signed
 * pack or installer into that folder before it calls ModUpdate or InstallerUpdate. The mod tests
 * take a snapshot of a profile's mods folder by name and hash and check that refusals and failures
 * leave it unchanged. A good pack must replace jars with matching ids and leave other jars in
 * place. The installer tests compile a throwaway executable with a higher version, then download
 * it and swap it over a copy of the current one.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DalmeRen {
    // The downloads stand-in serving a fresh folder on 127.0.0.1, with the installer pointed at it.
    sealed class Site : IDisposable {
        internal readonly string Folder = MapTests.Temp();
        readonly HttpListener listener;
        internal Site() {
            // Port 0 lets the system choose a free port; the probe is stopped at once so
            // HttpListener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener = DownloadsSite.Serve(Folder, port);
            // The update code is pointed at this local site through a process-wide variable, which
            // is safe only because the assembly attribute in MapTests turns off parallel tests.
            Environment.SetEnvironmentVariable("TELNELOR_ORIGIN", "http://127.0.0.1:" + port);
        }
        /// <summary>
        /// Closing the listener makes GetContext throw, so the serving thread ends; the variable is
        /// cleared so later code does not reach a closed port.
        /// </summary>
        public void Dispose() { listener.Close(); Environment.SetEnvironmentVariable("TELNELOR_ORIGIN", null); }
    }

    public class ModUpdateTests {
        /// <summary>
        /// Holds only fabric.mod.json with id and version, enough for PublishPack's ModId and for
        /// reading a mod's id and version.
        /// </summary>
        static string Jar(string folder, string name, string id, string version) {
            var path = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create)) using (var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open()))
                w.Write("{\"id\":\"" + id + "\",\"version\":\"" + version + "\"}");
            return path;
        }
        /// <summary>
        /// The snapshot shows each entry as name=hash, or name=folder for a directory, sorted so
        /// the order of the listing does not matter.
        /// </summary>
        static string[] Mods(string profile) { return Directory.GetFileSystemEntries(Path.Combine(profile, "mods")).Select(m => Path.GetFileName(m) + "=" + (File.Exists(m) ? ModUpdate.Hash(m) : "folder")).OrderBy(m => m).ToArray(); }
        /// <summary>
        /// Each spec is file:id:version, e.g. "alpha-0.9.jar:alpha:0.9" gives mods/alpha-0.9.jar
        /// with id alpha and version 0.9.
        /// </summary>
        static string Profile(params string[] mods) {
            var profile = MapTests.Temp();
            foreach (var mod in mods) Jar(Path.Combine(profile, "mods"), mod.Split(':')[0], mod.Split(':')[1], mod.Split(':')[2]);
            return profile;
        }
        static string Online(string profile) { return ModUpdate.Online(profile, s => { }); }

        [Fact]
        public void UpdateInstallsThePackThenFindsTheModsUpToDate() {
            var profile = Profile("alpha-0.9.jar:alpha:0.9", "old-map.jar:oldmap:1", "sodium.jar:sodium:0.6");
            using (var site = new Site()) {
                var jars = MapTests.Temp();
                // The pack carries alpha 1.0 and beta 1.0 and lists oldmap as replaced.
                DownloadsSite.PublishPack(site.Folder, new[] { Jar(jars, "alpha-1.0.jar", "alpha", "1.0"), Jar(jars, "beta-1.0.jar", "beta", "1.0") }, new[] { "oldmap" });
                var statuses = new System.Collections.Generic.List<string>();
                Assert.Equal("Mods updated. You can launch Minecraft.", ModUpdate.Online(profile, statuses.Add));
                Assert.Equal(new[] { "Checking for mod updates…", "Downloading the verified member mod pack…", "Checking and installing mods…" }, statuses);
                // alpha-0.9.jar is gone because the pack has the same id, old-map.jar because its
                // id is in replaces; sodium is in neither and stays.
                Assert.Equal(new[] { "alpha-1.0.jar", "beta-1.0.jar", "sodium.jar" }, Mods(profile).Select(m => m.Split('=')[0]));
                Assert.Equal(ModUpdate.Hash(Path.Combine(jars, "beta-1.0.jar")), ModUpdate.Hash(Path.Combine(profile, "mods", "beta-1.0.jar")));
                Assert.Equal("Your mods are up to date.", Online(profile));
                // Only mods remains, so no download or backup is left in the profile.
                Assert.Equal(new[] { "mods" }, Directory.GetFileSystemEntries(profile).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void AReleaseChangedAfterSigningIsRefused() {
            var profile = Profile("alpha-0.9.jar:alpha:0.9"); var before = Mods(profile);
            using (var site = new Site()) {
                DownloadsSite.PublishPack(site.Folder, new[] { Jar(MapTests.Temp(), "alpha-1.0.jar", "alpha", "1.0") }, new string[0]);
                var manifest = Path.Combine(site.Folder, "release.json");
                var envelope = new JavaScriptSerializer().Deserialize<Envelope>(File.ReadAllText(manifest));
                // Adds sodium to replaces inside the payload but keeps the old signature. This
                // relies on the serializer writing the empty array as "replaces":[]; otherwise
                // Replace would change nothing.
                envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"replaces\":[]", "\"replaces\":[\"sodium\"]")));
                File.WriteAllText(manifest, new JavaScriptSerializer().Serialize(envelope));
                // The tampered manifest must be refused before any mod is touched.
                Assert.Equal("The update signature is invalid. Download cancelled.", Assert.Throws<InvalidDataException>(() => Online(profile)).Message);
                Assert.Equal(before, Mods(profile));
            }
        }

        [Fact]
        public void AFailurePartWayThroughPutsTheModsFolderBack() {
            var profile = Profile("alpha-0.9.jar:alpha:0.9");
            // A directory with the name of a jar in the pack makes writing that jar fail part-way
            // through the install; the snapshot shows it as folder.
            Directory.CreateDirectory(Path.Combine(profile, "mods", "beta-1.0.jar"));
            var before = Mods(profile);
            using (var site = new Site()) {
                var jars = MapTests.Temp();
                DownloadsSite.PublishPack(site.Folder, new[] { Jar(jars, "alpha-1.0.jar", "alpha", "1.0"), Jar(jars, "beta-1.0.jar", "beta", "1.0") }, new string[0]);
                Assert.ThrowsAny<IOException>(() => Online(profile));
                // alpha-0.9.jar and the blocking folder are both back, and nothing else is left in
                // the profile.
                Assert.Equal(before, Mods(profile));
                Assert.Equal(new[] { "mods" }, Directory.GetFileSystemEntries(profile).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ThePossessionFixNeedsJourneyMap6010() {
            var profile = Profile("journeymap.jar:journeymap:26.2-6.0.9", "fabric-api.jar:fabric-api:0.130.0+26.2"); var before = Mods(profile);
            using (var site = new Site()) {
                DownloadsSite.PublishPack(site.Folder, new[] { Jar(MapTests.Temp(), "possession-fix.jar", "journeymap_possession_fix", "1.0") }, new string[0]);
                // The refusal means 6.0.9 must not pass as 6.0.10 or newer, which an ordinal
                // string comparison would not give, because '9' sorts after '1'.
                Assert.Equal("Choose your Fabric 26.2 profile with JourneyMap 6.0.10 installed.", Assert.Throws<InvalidDataException>(() => Online(profile)).Message);
                Assert.Equal(before, Mods(profile));
            }
        }
    }

    public class InstallerUpdateTests {
        static string NewerInstaller() {
            var exe = Path.Combine(MapTests.Temp(), "TelneLor Installer.exe");
            var source = "[assembly: System.Reflection.AssemblyVersion(\"2.1.0.0\")] [assembly: System.Reflection.AssemblyProduct(\"TelneLor Installer\")] static class P { static void Main() { } }";
            var built = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe }, source);
            Assert.False(built.Errors.HasErrors);
            return exe;
        }

        [Fact]
        public void ANewerInstallerIsDownloadedAndReplacesTheOldOne() {
            var old = Path.Combine(MapTests.Temp(), "TelneLor Installer.exe");
            // The assembly holding InstallerUpdate is copied, so the file being replaced carries
            // the current version.
            File.Copy(typeof(InstallerUpdate).Assembly.Location, old);
            // Pointed at a fresh temp folder for this test only, and cleared in finally because it
            // is process-wide.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", MapTests.Temp());
            try {
                using (var site = new Site()) {
                    DownloadsSite.PublishInstaller(site.Folder, NewerInstaller());
                    var manifest = InstallerUpdate.FetchManifest();
                    var downloaded = InstallerUpdate.Download(manifest);
                    Assert.Equal(new Version(2, 1, 0, 0), System.Reflection.AssemblyName.GetAssemblyName(downloaded).Version);
                    // The manifest is kept next to the downloaded executable.
                    Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(downloaded), "installer.json")));
                    // Replace takes the expected hash of the file being replaced; a hash that
                    // differs from the current file's must stop it with an IOException, and the
                    // call with the real hash then succeeds.
                    Assert.Throws<IOException>(() => InstallerUpdate.Replace(downloaded, old, new string('0', 64), InstallerUpdate.Verify(manifest)));
                    InstallerUpdate.Replace(downloaded, old, ModUpdate.Hash(old), InstallerUpdate.Verify(manifest));
                    Assert.Equal(ModUpdate.Hash(downloaded), ModUpdate.Hash(old));
                }
            } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        }

        [Fact]
        public void AnInstallerThatIsNotNewerIsRefused() {
            using (var site = new Site()) {
                // The published file is the assembly that holds InstallerUpdate itself, so its
                // version equals the running one, and Download must refuse it without downloading.
                DownloadsSite.PublishInstaller(site.Folder, typeof(InstallerUpdate).Assembly.Location);
                Assert.Equal("This installer is already up to date.", Assert.Throws<InvalidDataException>(() => InstallerUpdate.Download(InstallerUpdate.FetchManifest())).Message);
            }
        }
    }
}
