// Stand-in for https://downloads.telnelor.example, the TelneLor downloads site, which can't be reached
// from here. It publishes the member mod pack and the installer into a site folder, with manifests
// signed by its own key (key.xml beside this file; src/publisher.xml is its public half), and serves
// that folder over HTTP on 127.0.0.1.
//   downloads pack SITE [--replaces ID,ID] JAR...   releases/<sha256>.zip and release.json
//   downloads installer SITE EXE                    installers/<sha256>.exe and installer.json
//   downloads serve SITE PORT                       200 with a file of SITE, 404 otherwise
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalmeRen {
    public static class DownloadsSite {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static int Main(string[] args) {
            var listed = args.Length > 3 && args[2] == "--replaces";
            if (args.Length >= 3 && args[0] == "pack") PublishPack(args[1], args.Skip(listed ? 4 : 2).ToArray(), listed ? args[3].Split(',') : new string[0]);
            else if (args.Length == 3 && args[0] == "installer") PublishInstaller(args[1], args[2]);
            else if (args.Length == 3 && args[0] == "serve") {
                using (Serve(args[1], int.Parse(args[2]))) { Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[2]); Thread.Sleep(Timeout.Infinite); }
            } else { Console.Error.WriteLine("usage: downloads pack SITE [--replaces ID,ID] JAR... | installer SITE EXE | serve SITE PORT"); return 2; }
            return 0;
        }

        static string Sha256(string path) {
            using (var s = File.OpenRead(path)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        static string Store(string site, string folder, string file, string extension) {
            var hash = Sha256(file); Directory.CreateDirectory(Path.Combine(site, folder));
            File.Copy(file, Path.Combine(site, folder, hash + extension), true);
            return hash;
        }
        static void Sign(string path, object manifest) {
            var payload = Encoding.UTF8.GetBytes(Json.Serialize(manifest));
            using (var rsa = new RSACryptoServiceProvider()) using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("key.xml"))) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(key.ReadToEnd());
                File.WriteAllText(path, Json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, "SHA256")) }));
            }
        }
        static string ModId(string jar) {
            using (var z = ZipFile.OpenRead(jar)) using (var s = new StreamReader(z.GetEntry("fabric.mod.json").Open()))
                return (string)Json.Deserialize<Dictionary<string, object>>(s.ReadToEnd())["id"];
        }

        // The pack ZIP holds the jars at its root and nothing else; replaces names the mod ids it takes the place of.
        public static void PublishPack(string site, string[] jars, string[] replaces) {
            var zip = Path.GetTempFileName(); File.Delete(zip);
            try {
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) foreach (var jar in jars) z.CreateEntryFromFile(jar, Path.GetFileName(jar));
                var hash = Store(site, "releases", zip, ".zip");
                Sign(Path.Combine(site, "release.json"), new {
                    schema = 1, game = "26.2", sha256 = hash, bytes = new FileInfo(zip).Length,
                    files = jars.Select(j => new { name = Path.GetFileName(j), id = ModId(j), sha256 = Sha256(j) }).ToArray(), replaces });
            } finally { File.Delete(zip); }
        }
        public static void PublishInstaller(string site, string exe) {
            Sign(Path.Combine(site, "installer.json"), new {
                schema = 1, product = "telnelor-installer", version = AssemblyName.GetAssemblyName(exe).Version.ToString(),
                sha256 = Store(site, "installers", exe, ".exe"), bytes = new FileInfo(exe).Length });
        }

        public static HttpListener Serve(string site, int port) {
            var root = Path.GetFullPath(site) + Path.DirectorySeparatorChar;
            var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            new Thread(() => {
                while (listener.IsListening) {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    using (var response = c.Response) {
                        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/')));
                        if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file)) { response.StatusCode = 404; continue; }
                        var bytes = File.ReadAllBytes(file); response.ContentLength64 = bytes.Length;
                        try { response.OutputStream.Write(bytes, 0, bytes.Length); } catch (HttpListenerException) { }
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
