/*
 * Downloads a signed release manifest and a mod ZIP, checks both, and installs the listed jar
 * files into a profile's mods folder as a transaction that can be rolled back. Online fetches the
 * manifest through Get and Verify, streams the ZIP to a temp file capped at the declared size, and
 * hands it to Apply. Apply holds an exclusive lock file, rolls back any leftover transaction with
 * Recover, and unpacks and checks each jar into a staging folder. It then works out which mod
 * files to add, replace or remove, writes a plan, moves the affected originals aside and the new
 * jars in, and marks the transaction done. Recover uses the plan and its stored hashes to undo a
 * move that was interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalmeRen {
    internal static class ModUpdate {
        /// <summary>
        /// Get uses this base unless the TELNELOR_ORIGIN environment variable is set.
        /// </summary>
        internal const string Origin = "https://downloads.telnelor.example";
        /// <summary>
        /// 512 MiB cap, applied both to the whole ZIP and to each unpacked entry.
        /// </summary>
        internal const long MaxZip = 512L * 1024 * 1024;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, which is the form Hash returns, so digests
        /// can be compared as plain strings.
        /// </summary>
        private static readonly Regex Digest = new Regex("\\A[0-9a-f]{64}\\z");
        /// <summary>
        /// An id must start with a lowercase letter and be 2 to 64 characters long.
        /// </summary>
        private static readonly Regex Id = new Regex("\\A[a-z][a-z0-9_-]{1,63}\\z");

        private static void Require(bool ok, string why) { if (!ok) throw new InvalidDataException(why); }
        /// <summary>
        /// Accepts a bare file name ending in .jar, at most 180 characters, with no path separators
        /// and no leading dot or space. Names whose stem is a reserved device name are rejected, so
        /// nul.jar or COM1.jar both fail.
        /// </summary>
        private static void JarName(string n) {
            Require(n != null && n.Length <= 180 && Regex.IsMatch(n, "\\A[a-zA-Z0-9_+()\\[\\]-][a-zA-Z0-9_.+ ()\\[\\]-]*\\.jar\\z", RegexOptions.IgnoreCase) && !Regex.IsMatch(n, "\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase), "Invalid mod filename.");
        }
        internal static string Hash(string path) {
            using (var s = File.OpenRead(path)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        internal static byte[] ReadSmall(Stream s, int limit) { using (var m = new MemoryStream()) { Copy(s, m, limit); return m.ToArray(); } }
        /// <summary>
        /// Throws once the running total passes the limit, before that chunk is written, so at most
        /// limit bytes reach the output. The returned count lets callers also reject a stream that
        /// ended short.
        /// </summary>
        internal static long Copy(Stream input, Stream output, long limit) {
            var b = new byte[81920]; int n; long copied = 0;
            while ((n = input.Read(b, 0, b.Length)) > 0) { copied += n; Require(copied <= limit, "The download exceeded the release size."); output.Write(b, 0, n); }
            return copied;
        }
        /// <summary>
        /// Expects a JSON envelope holding a base64 payload and a base64 signature. The payload is
        /// checked against the RSA public key embedded as a resource and is only deserialized after
        /// the signature passes.
        /// </summary>
        internal static T VerifySigned<T>(byte[] manifest) {
            var envelope = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(manifest));
            var payload = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider()) using (var key = Assembly.GetExecutingAssembly().GetManifestResourceStream("publisher.xml")) using (var reader = new StreamReader(key)) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd());
                Require(rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature)), "The update signature is invalid. Download cancelled.");
            }
            return Json.Deserialize<T>(Encoding.UTF8.GetString(payload));
        }
        /// <summary>
        /// Beyond the fixed schema and game values, file names must be unique ignoring case and ids
        /// must be unique. Replacement ids go into the same id set, so they cannot repeat each
        /// other or any shipped file's id.
        /// </summary>
        internal static Release Verify(byte[] manifest) {
            var r = VerifySigned<Release>(manifest);
            Require(r.schema == 1 && r.game == "26.2" && r.bytes > 0 && r.bytes <= MaxZip && Digest.IsMatch(r.sha256), "Unsupported update.");
            Require(r.files != null && r.files.Length > 0 && r.files.Length <= 1024 && r.replaces != null, "Invalid release list.");
            var jars = new HashSet<string>(Names); var ids = new HashSet<string>();
            foreach (var f in r.files) { JarName(f.name); Require(Id.IsMatch(f.id) && Digest.IsMatch(f.sha256) && jars.Add(f.name) && ids.Add(f.id), "Invalid or duplicate release mod."); }
            foreach (var id in r.replaces) Require(Id.IsMatch(id) && ids.Add(id), "Invalid replacement id.");
            return r;
        }
        internal static HttpWebResponse Get(string path) {
            // Redirects are not followed. A response that arrives with any status other than 200
            // is disposed before the exception is thrown.
            var req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("TELNELOR_ORIGIN") ?? Origin) + path);
            req.AllowAutoRedirect = false; req.Timeout = 30000; req.ReadWriteTimeout = 60000; req.UserAgent = "TelneLor-Installer/2.0";
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            var res = (HttpWebResponse)req.GetResponse();
            if (res.StatusCode != HttpStatusCode.OK) { res.Dispose(); throw new IOException("The downloads site did not return the release."); }
            return res;
        }
        /// <summary>
        /// The manifest is capped at 1 MiB. The ZIP is then requested by its verified digest and
        /// must be exactly r.bytes long, because Copy rejects anything longer and the equality
        /// check rejects anything shorter. The temp file is deleted in every case.
        /// </summary>
        internal static string Online(string profile, Action<string> status) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            status("Checking for mod updates…");
            Release r;
            using (var rel = Get("/release.json")) using (var s = rel.GetResponseStream()) r = Verify(ReadSmall(s, 1 << 20));
            var zip = Path.GetTempFileName();
            try {
                status("Downloading the verified member mod pack…");
                using (var res = Get("/releases/" + r.sha256 + ".zip")) using (var s = res.GetResponseStream()) using (var f = new FileStream(zip, FileMode.Truncate, FileAccess.Write, FileShare.None)) Require(Copy(s, f, r.bytes) == r.bytes, "Incomplete download. Please try again.");
                status("Checking and installing mods…");
                return Apply(profile, r, zip);
            } finally { File.Delete(zip); }
        }
        /// <summary>
        /// Returns null when the jar has no fabric.mod.json. A leading byte order mark is trimmed
        /// before deserializing.
        /// </summary>
        private static JarInfo Info(string path) {
            using (var z = ZipFile.OpenRead(path)) {
                var e = z.GetEntry("fabric.mod.json"); if (e == null) return null;
                using (var s = e.Open()) return Json.Deserialize<JarInfo>(Encoding.UTF8.GetString(ReadSmall(s, 1 << 20)).TrimStart('\uFEFF'));
            }
        }
        /// <summary>
        /// Walks from the full path up to the root, and any existing component that is a reparse
        /// point, such as a symlink or junction, aborts the update. Components that do not exist
        /// yet are skipped.
        /// </summary>
        private static void CheckPath(string path) {
            for (var d = new FileInfo(Path.GetFullPath(path)); d != null; d = Path.GetDirectoryName(d.FullName) == null ? null : new FileInfo(Path.GetDirectoryName(d.FullName)))
                if ((File.Exists(d.FullName) || Directory.Exists(d.FullName)) && (File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Choose a profile with a regular mods folder.");
        }
        /// <summary>
        /// The entry count must equal the file count, and each entry is removed from the lookup
        /// once it is matched, so duplicate or unknown entries fail. Names match case-sensitively.
        /// The total unpacked size is capped at 1.5 GiB. Each staged jar must hash to its listed
        /// digest and declare the listed id.
        /// </summary>
        private static void Unpack(Release r, string zip, string stage) {
            var expected = r.files.ToDictionary(f => f.name, StringComparer.Ordinal);
            long total = 0;
            using (var z = ZipFile.OpenRead(zip)) {
                Require(z.Entries.Count == expected.Count, "The ZIP contents do not match the release.");
                foreach (var entry in z.Entries) {
                    ModFile f; Require(expected.TryGetValue(entry.FullName, out f), "Unexpected ZIP entry."); expected.Remove(entry.FullName); total += entry.Length; Require(entry.Length > 0 && entry.Length <= MaxZip && total <= 1536L * 1024 * 1024, "Mod pack is too large.");
                    string p = Path.Combine(stage, f.name);
                    using (var i = entry.Open()) using (var o = new FileStream(p, FileMode.CreateNew)) Require(Copy(i, o, entry.Length) == entry.Length, "Incomplete mod.");
                    var info = Info(p); Require(Hash(p) == f.sha256 && info != null && info.id == f.id, "The downloaded mod did not match its release.");
                }
            }
        }
        /// <summary>
        /// The ZIP is checked again against its size and digest here, so a direct caller gets the
        /// same check that Online provides.
        /// </summary>
        internal static string Apply(string profile, Release r, string zip) {
            profile = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar);
            string mods = Path.Combine(profile, "mods"); CheckPath(mods); Require(Directory.Exists(mods), "Choose the Minecraft profile folder that contains mods.");
            Require(new FileInfo(zip).Length == r.bytes && Hash(zip) == r.sha256, "The mod ZIP failed verification.");
            string tx = Path.Combine(profile, ".telnelor-mod-update"); CheckPath(tx);
            string lockPath = Path.Combine(profile, ".telnelor-update.lock"); CheckPath(lockPath);
            // The lock is opened with FileShare.None, so a second concurrent update fails here.
            // The lock file is deleted when the stream closes.
            using (var guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose)) {
                // Any earlier transaction folder is rolled back and removed before a new one is
                // created.
                Recover(tx, mods);
                Directory.CreateDirectory(tx); File.WriteAllText(Path.Combine(tx, "owner"), "TelneLor transaction v1");
                string incoming = Directory.CreateDirectory(Path.Combine(tx, "incoming")).FullName, originals = Directory.CreateDirectory(Path.Combine(tx, "originals")).FullName;
                try {
                    Unpack(r, zip, incoming);
                    // Replacement ids are included so that installed jars carrying them are
                    // scheduled for removal, with after set to null.
                    var releaseIds = new HashSet<string>(r.files.Select(f => f.id).Concat(r.replaces));
                    var changes = new Dictionary<string, Change>(Names);
                    var byName = r.files.ToDictionary(f => f.name, Names);
                    var installed = new Dictionary<string, string>();
                    // For example, an installed old-map.jar whose id is listed in replaces becomes
                    // a Change with before set to its hash and after set to null. A jar named like
                    // a release file with a different digest becomes a replacement.
                    foreach (var jar in Directory.EnumerateFiles(mods, "*.jar", SearchOption.TopDirectoryOnly)) {
                        CheckPath(jar); var info = Info(jar); var name = Path.GetFileName(jar);
                        if (info != null && info.id != null) installed[info.id] = info.version;
                        // A release filename already taken by a jar with another id stops the
                        // update, rather than overwriting an unrelated mod.
                        ModFile incompatible; byName.TryGetValue(name, out incompatible); if (incompatible != null) Require(info != null && info.id == incompatible.id, "A different mod already uses the filename " + name + ".");
                        if (info == null || !releaseIds.Contains(info.id)) continue;
                        JarName(name); var before = Hash(jar); ModFile expected; byName.TryGetValue(name, out expected);
                        if (expected == null || before != expected.sha256) changes[name] = new Change { name = name, before = before, after = expected == null ? null : expected.sha256 };
                    }
                    foreach (var f in r.files) {
                        // Unpack already proved each staged jar has metadata, so version is read
                        // safely. This overwrites installed versions with the versions from the
                        // release.
                        installed[f.id] = Info(Path.Combine(incoming, f.name)).version;
                        if (!File.Exists(Path.Combine(mods, f.name))) changes[f.name] = new Change { name = f.name, after = f.sha256 };
                    }
                    // The dependency check uses the versions the profile will have after the
                    // update.
                    if (r.files.Any(f => f.id == "journeymap_possession_fix")) {
                        string v; Require(installed.TryGetValue("journeymap", out v) && v == "26.2-6.0.10", "Choose your Fabric 26.2 profile with JourneyMap 6.0.10 installed.");
                        Require(installed.TryGetValue("fabric-api", out v) && v != null && v.Contains("+26.2"), "This profile needs Fabric API for Minecraft 26.2.");
                    }
                    if (changes.Count == 0) { Clear(tx); return "Your mods are up to date."; }
                    // Opening each file that will be moved, without sharing, fails early if
                    // another process holds it, before anything has been moved.
                    foreach (var c in changes.Values.Where(c => c.before != null)) using (var open = new FileStream(Path.Combine(mods, c.name), FileMode.Open, FileAccess.Read, FileShare.None)) { }
                    var plan = Path.Combine(tx, "plan.json");
                    // Writing to .tmp and then renaming means Recover never reads a half-written
                    // plan.
                    File.WriteAllText(plan + ".tmp", Json.Serialize(changes.Values.ToArray())); File.Move(plan + ".tmp", plan);
                    // Originals are moved out before the new jars are moved in. The done marker
                    // comes last, and Recover rolls back only when a plan exists without a done
                    // marker.
                    foreach (var c in changes.Values.Where(c => c.before != null)) File.Move(Path.Combine(mods, c.name), Path.Combine(originals, c.name));
                    foreach (var c in changes.Values.Where(c => c.after != null)) File.Move(Path.Combine(incoming, byName[c.name].name), Path.Combine(mods, c.name));
                    File.WriteAllText(Path.Combine(tx, "done"), "");
                } catch { Recover(tx, mods); throw; }
                Clear(tx);
                return "Mods updated. You can launch Minecraft.";
            }
        }
        /// <summary>
        /// Only files passing JarName are deleted from the staging folders. Directory.Delete is not
        /// recursive, so any unexpected leftover stops the cleanup.
        /// </summary>
        private static void Clear(string tx) {
            foreach (var part in new[] { "incoming", "originals" }) { var p = Path.Combine(tx, part); CheckPath(p); if (Directory.Exists(p)) { foreach (var f in Directory.EnumerateFiles(p)) { JarName(Path.GetFileName(f)); CheckPath(f); File.Delete(f); } Directory.Delete(p); } }
            foreach (var n in new[] { "plan.json.tmp", "plan.json", "done", "owner" }) File.Delete(Path.Combine(tx, n));
            Directory.Delete(tx);
        }
        /// <summary>
        /// Refuses to touch a folder without the exact owner marker. Changes are undone in reverse
        /// order. A saved original is restored only if its hash still equals before, and whatever
        /// currently sits at the target is deleted only if its hash equals after. A pure addition
        /// is deleted only if the file still matches after, so any mismatch throws and both copies
        /// stay on disk.
        /// </summary>
        private static void Recover(string tx, string mods) {
            if (!Directory.Exists(tx)) return;
            var owner = Path.Combine(tx, "owner"); CheckPath(owner);
            Require(File.Exists(owner) && File.ReadAllText(owner) == "TelneLor transaction v1", "An unrecognized update folder exists in this profile. Its files were preserved.");
            var plan = Path.Combine(tx, "plan.json"); var done = Path.Combine(tx, "done"); CheckPath(plan); CheckPath(done);
            if (File.Exists(plan) && !File.Exists(done)) {
                var changes = Json.Deserialize<Change[]>(File.ReadAllText(plan));
                foreach (var c in changes.Reverse()) {
                    JarName(c.name); Require((c.before == null || Digest.IsMatch(c.before)) && (c.after == null || Digest.IsMatch(c.after)), "Invalid recovery record.");
                    var target = Path.Combine(mods, c.name); var original = Path.Combine(tx, "originals", c.name); CheckPath(original); CheckPath(target);
                    if (File.Exists(original)) { Require(c.before != null && Hash(original) == c.before, "The recovery copy has changed."); if (File.Exists(target)) { Require(c.after != null && Hash(target) == c.after, "A mod changed during recovery. Kept both copies."); File.Delete(target); } File.Move(original, target); }
                    else if (c.before == null && File.Exists(target)) { Require(c.after != null && Hash(target) == c.after, "A mod changed during recovery. Kept the file."); File.Delete(target); }
                }
            }
            // Reached after a rollback, or when the transaction had finished or never wrote a
            // plan.
            Clear(tx);
        }
    }
}
