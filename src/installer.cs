/*
 * Starts either the normal installer or the last step of a self-update. Normal runs load an
 * assembly embedded as a resource and reach its members only by reflection, then open a map form
 * for a file argument or a WPF window otherwise. An update first fetches and verifies a manifest,
 * then downloads the new executable into a fresh folder with the manifest beside it. The running
 * copy then launches the download with its own path, process id and hash. The new copy waits for
 * the old process to exit, replaces the original file and starts it again.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace DalmeRen {
static class Program {
	/// <summary>
	/// Covers public and non-public, static and instance members, so reflection also finds internal
	/// members of the embedded assembly.
	/// </summary>
	internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	/// <summary>
	/// Assigned in Main; DiscoverProfiles dereferences it, so it must be loaded before profiles are
	/// enumerated.
	/// </summary>
	internal static Assembly Maps;
	[STAThread] static void Main(string[] args) {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		try {
			// Checked before the embedded assembly is loaded, so the finishing copy never needs
			// it.
			if (args.Length > 0 && args[0] == "--finish-update") {
				InstallerUpdate.Finish(args);
				return;
			}
			Maps = LoadMaps();
			// A null target and null arguments fit a static method that takes no parameters.
			Maps.GetType("MemberMaps.Program").GetMethod("EnableLongPaths", Any).Invoke(null, null);
			// Only a single argument naming an existing file opens the map form, and a folder path
			// fails File.Exists. Anything else opens the WPF window.
			if (args.Length == 1 && File.Exists(args[0])) Application.Run(Map(args[0]));
			else ShowMemberWindow();
		} catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, "TelneLor Installer"); }
	}
	/// <summary>
	/// Runs a WPF message loop, separate from the WinForms Application used for the map form.
	/// </summary>
	static void ShowMemberWindow() { new System.Windows.Application().Run(new MemberWindow()); }
	internal static Assembly LoadMaps() {
		// The resource is copied into memory because Assembly.Load takes a byte array here.
		using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("MemberMaps.exe"))
		using (var output = new MemoryStream()) { input.CopyTo(output); return Assembly.Load(output.ToArray()); }
	}
	/// <summary>
	/// As an iterator, the reflected Discover call runs only when enumeration starts. The Name and
	/// Root fields are read by reflection because the item type comes from the loaded assembly.
	/// </summary>
	internal static IEnumerable<Choice> DiscoverProfiles() {
		var discover = Maps.GetType("MemberMaps.Profiles").GetMethod("Discover", Any);
		var found = (IEnumerable)discover.Invoke(null, new object[] {
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)});
		foreach (var item in found) {
			var type = item.GetType();
			yield return new Choice {
				Name = (string)type.GetField("Name", Any).GetValue(item),
				Root = (string)type.GetField("Root", Any).GetValue(item)
			};
		}
	}
	internal static Form Map(string zip) {
		// For a null or empty path, the "TelneLor Map" folder beside the executable is used if it
		// exists. Otherwise the empty value passes through unchanged.
		if (string.IsNullOrEmpty(zip)) {
			var copied = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelneLor Map");
			if (Directory.Exists(copied)) zip = copied;
		}
		return new ServerMapForm(zip);
	}
}
sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
sealed class ModFile { public string name { get; set; } public string id { get; set; } public string sha256 { get; set; } }
sealed class Release {
	public int schema { get; set; }
	public string game { get; set; }
	public string sha256 { get; set; }
	public long bytes { get; set; }
	public ModFile[] files { get; set; }
	public string[] replaces { get; set; }
}
sealed class JarInfo { public string id { get; set; } public string version { get; set; } }
sealed class Change { public string name { get; set; } public string before { get; set; } public string after { get; set; } }
/// <summary>
/// ToString returns Name, so list controls display the profile name.
/// </summary>
sealed class Choice { public string Name; public string Root; public override string ToString() { return Name; } }

sealed class InstallerRelease {
	public int schema { get; set; }
	public string product { get; set; }
	public string version { get; set; }
	public string sha256 { get; set; }
	public long bytes { get; set; }
}
static class InstallerUpdate {
	internal static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
	internal static InstallerRelease Verify(byte[] manifest) {
		var release = ModUpdate.VerifySigned<InstallerRelease>(manifest);
		Version version;
		// Accepts only schema 1, the installer product tag, a parseable version, a size of 1 byte
		// to 64 MiB and exactly 64 lowercase hex digits. The \A and \z anchors make a trailing
		// newline fail.
		if (release == null || release.schema != 1 || release.product != "telnelor-installer" || !Version.TryParse(release.version, out version)
			|| release.bytes <= 0 || release.bytes > 67108864 || release.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(release.sha256, @"\A[0-9a-f]{64}\z"))
			throw new InvalidDataException("The installer update is invalid.");
		return release;
	}
	internal static byte[] FetchManifest() {
		// The OR adds TLS 1.2 without turning off protocols already enabled.
		ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
		using (var response = ModUpdate.Get("/installer.json"))
		using (var stream = response.GetResponseStream()) return ModUpdate.ReadSmall(stream, 1048576);
	}
	internal static string Download(byte[] manifest) {
		var release = Verify(manifest);
		// Only strictly newer versions proceed; for example, 1.2.0 while 1.2.0 is running throws.
		if (new Version(release.version) <= Current) throw new InvalidDataException("This installer is already up to date.");
		// A new GUID folder per download means CreateNew never meets an existing file.
		var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelneLor", "InstallerUpdates", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		var path = Path.Combine(directory, "TelneLor Installer.exe");
		try {
			using (var response = ModUpdate.Get("/installers/" + release.sha256 + ".exe"))
			using (var input = response.GetResponseStream())
			using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				if (ModUpdate.Copy(input, output, release.bytes) != release.bytes) throw new IOException("The installer download was incomplete.");
			CheckFile(path, release);
			// Saved beside the executable because Finish reads installer.json from its own
			// directory.
			File.WriteAllBytes(Path.Combine(directory, "installer.json"), manifest);
		} catch {
			// On any failure the partial executable is removed before rethrowing, but the folder
			// stays.
			if (File.Exists(path)) File.Delete(path);
			throw;
		}
		return path;
	}
	internal static void CheckFile(string path, InstallerRelease release) {
		// Checks length, hash and assembly version against the manifest.
		if (new FileInfo(path).Length != release.bytes || ModUpdate.Hash(path) != release.sha256 || AssemblyName.GetAssemblyName(path).Version != new Version(release.version))
			throw new InvalidDataException("The installer download failed verification.");
	}
	internal static void RestartWith(string downloaded) {
		var target = Assembly.GetExecutingAssembly().Location;
		// Passed along so the new copy can tell whether the target changed before it replaces it.
		var hash = ModUpdate.Hash(target);
		// The argument order is flag, quoted target, process id and hash, matching args[1] to
		// args[3] in Finish.
		var info = new ProcessStartInfo(downloaded, "--finish-update \"" + target + "\" " + Process.GetCurrentProcess().Id + " " + hash) {
			UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(downloaded) };
		using (var process = Process.Start(info)) if (process == null) throw new IOException("Could not start the installer update.");
	}
	internal static void Replace(string downloaded, string target, string oldHash, InstallerRelease release) {
		CheckFile(downloaded, release);
		// The target must still exist, be an .exe with the expected product name, match the hash
		// taken at launch and be older than the release.
		if (!File.Exists(target) || !string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase)
			|| FileVersionInfo.GetVersionInfo(target).ProductName != "TelneLor Installer" || ModUpdate.Hash(target) != oldHash
			|| AssemblyName.GetAssemblyName(target).Version >= new Version(release.version)) throw new IOException("The original installer changed. Open it and check for updates again.");
		// Staged in the target's own directory so that File.Replace works within the same volume.
		var staged = Path.Combine(Path.GetDirectoryName(target), Guid.NewGuid().ToString("N") + ".tmp");
		try {
			File.Copy(downloaded, staged);
			CheckFile(staged, release);
			// The null backup argument means no copy of the old file is kept.
			File.Replace(staged, target, null);
		} finally { if (File.Exists(staged)) File.Delete(staged); }
	}
	internal static void Finish(string[] args) {
		if (args.Length != 4) throw new ArgumentException("Invalid installer update request.");
		var current = Assembly.GetExecutingAssembly().Location;
		// Reads the manifest that Download wrote beside this copy, then checks this executable
		// against it.
		var release = Verify(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(current), "installer.json")));
		CheckFile(current, release);
		var target = Path.GetFullPath(args[1]);
		var processId = 0;
		// Rejects an unparseable id, this process's own id, or a target that is this executable.
		if (!int.TryParse(args[2], out processId) || processId == Process.GetCurrentProcess().Id || string.Equals(target, current, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid installer update target.");
		Process process = null;
		// A missing process throws ArgumentException, which is treated as already exited.
		try { process = Process.GetProcessById(processId); } catch (ArgumentException) { }
		if (process != null) using (process) if (!process.HasExited) {
			if (!string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new IOException("The update does not match the running installer.");
			if (!process.WaitForExit(60000)) throw new IOException("Close the other installer window and try the update again.");
		}
		// Up to 31 attempts with 500 ms pauses, about 15 seconds, while the target may still be
		// locked. Verification failures are not IOException and propagate at once.
		for (var attempt = 0; ; attempt++) try { Replace(current, target, args[3], release); break; }
			catch (IOException) { if (attempt >= 30) throw; System.Threading.Thread.Sleep(500); }
		// Starts the replaced installer through the shell.
		Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
	}
}
}
