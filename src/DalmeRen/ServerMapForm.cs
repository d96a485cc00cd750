/*
 * A window for installing a map ZIP into a chosen profile's map save. The user picks the source by
 * dialog, drag-drop or the constructor argument, and SetSource stores it in sourcePath.
 * LoadTargets fills the destination list by passing discovered and manually added profiles through
 * ServerMaps.Find. UpdateButton enables Install only when a source and a destination are both set.
 * InstallMap asks for confirmation, then runs ServerMaps.Install on a worker thread while the
 * shared working flag locks the controls and blocks drops and closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalmeRen {
  sealed class ServerMapForm : Form {
    /// <summary>
    /// Profiles added through "Find profile…" are kept here so every later LoadTargets call still
    /// lists them.
    /// </summary>
    readonly List<Choice> custom = new List<Choice>();
    readonly ComboBox targets = new ComboBox {
      DropDownStyle = ComboBoxStyle.DropDownList,
      Dock = DockStyle.Fill,
      AccessibleName = "TelneLor map destination"
    };
    readonly Label source = new Label {
      AutoSize = true,
      MaximumSize = new System.Drawing.Size(620, 0),
      Text = "Drop the map ZIP here, or choose it below."
    };
    readonly Label status = new Label {
      AutoSize = true,
      MaximumSize = new System.Drawing.Size(620, 0),
      AccessibleName = "Map installation status"
    };
    readonly Button choose = ButtonFor("Choose map ZIP…");
    readonly Button refresh = ButtonFor("Refresh");
    readonly Button browse = ButtonFor("Find profile…");
    readonly Button install = ButtonFor("Install map");
    readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Height = 10, Visible = false };
    /// <summary>
    /// Stays null until SetSource accepts a path, and is then stored as a full path.
    /// </summary>
    string sourcePath;
    /// <summary>
    /// Stays true for the whole install; drag handlers, FormClosing, UpdateButton and the progress
    /// callback all read it.
    /// </summary>
    bool working;

    static Button ButtonFor(string text) {
      return new Button {
        Text = text, AutoSize = true, MinimumSize = new System.Drawing.Size(95, 31),
        Padding = new Padding(7, 1, 7, 1)
      };
    }

    static FlowLayoutPanel Row(params Control[] controls) {
      var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
      row.Controls.AddRange(controls);
      return row;
    }

    public ServerMapForm(string initial) {
      Text = "TelneLor Installer — JourneyMap";
      Font = new System.Drawing.Font("Segoe UI", 10);
      // The icon is cloned because the using blocks dispose the stream and the icon loaded from
      // it, while the form keeps the copy.
      using (var icon = typeof(Program).Assembly.GetManifestResourceStream("Cyvivex.ico"))
      using (var cyvivex = new System.Drawing.Icon(icon)) Icon = (System.Drawing.Icon)cyvivex.Clone();
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(676, 440);
      MinimumSize = new System.Drawing.Size(470, 400);
      AutoScaleMode = AutoScaleMode.Dpi;
      AllowDrop = true;

      var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
      var page = new TableLayoutPanel {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(22, 12, 22, 12), ColumnCount = 1, RowCount = 0
      };
      page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      Action<Control> add = c => {
        // The post-increment returns the old count, so the first control lands in row 0 and each
        // later one in a new auto-sized row.
        int row = page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(c, 0, row);
      };
      add(new Label { AutoSize=true, Text="Install the TelneLor JourneyMap", Font=new System.Drawing.Font(Font.FontFamily,16,System.Drawing.FontStyle.Bold), Margin=new Padding(2,0,0,5) });
      add(new Label { AutoSize=true, Text="Join telnelor.mc.gg once with JourneyMap, then close Minecraft.", MaximumSize=new System.Drawing.Size(620,0), Margin=new Padding(3,1,0,10) });
      add(source); add(Row(choose));
      add(new Label { AutoSize=true, Text="Minecraft profile", Margin=new Padding(3,12,0,1) });
      add(targets);
      add(Row(refresh, browse));
      add(new Label { AutoSize=true, MaximumSize=new System.Drawing.Size(620,0), Text="Your shared Overworld map replaces previously explored chunks. Your waypoints are kept, and your old map is backed up.", Margin=new Padding(3,10,0,7) });
      add(Row(install)); add(progress); add(status);
      scroll.Controls.Add(page);
      Controls.Add(scroll);
      scroll.ClientSizeChanged += (_, __) => {
        // The wrap width is the scroll panel's client width minus the page padding (22 + 22), a
        // scrollbar and 8 pixels, never below 150. For example, 676 − 44 − 17 − 8 = 607.
        int width = Math.Max(150, scroll.ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
        foreach (Label label in page.Controls.OfType<Label>()) label.MaximumSize = new System.Drawing.Size(width, 0);
      };

      choose.Click += delegate {
        using (var dialog = new OpenFileDialog { Filter = "JourneyMap ZIP (*.zip)|*.zip", Title = "Choose the server map ZIP" })
          if (dialog.ShowDialog(this) == DialogResult.OK) SetSource(dialog.FileName);
      };
      refresh.Click += delegate { LoadTargets(null); };
      browse.Click += delegate {
        using (var dialog = new FolderBrowserDialog {
          Description = "Choose the Minecraft profile where you joined telnelor.mc.gg."
        }) {
          if (dialog.ShowDialog(this) != DialogResult.OK) return;
          string path = Path.GetFullPath(dialog.SelectedPath);
          var choice = new Choice { Root = path, Name = new DirectoryInfo(path).Name };
          // Find returns no entries when the folder has no matching save, so such a folder is not
          // added to custom.
          if (ServerMaps.Find(choice).Count == 0)
            status.Text = "No JourneyMap save for telnelor.mc.gg in that profile.";
          else {
            // The same root is added only once, compared without case.
            if (!custom.Any(c => string.Equals(c.Root, path, StringComparison.OrdinalIgnoreCase))) custom.Add(choice);
            LoadTargets(path);
          }
        }
      };
      targets.SelectedIndexChanged += delegate { UpdateButton(); };
      install.Click += async delegate { await InstallMap(); };
      DragEnter += (sender, e) => { if (!working && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
      DragDrop += (sender, e) => {
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Only a drop of exactly one item is accepted; SetSource still checks that it is a folder
        // or a .zip file.
        if (!working && files != null && files.Length == 1) SetSource(files[0]);
      };
      // Cancelling the close keeps the window open until the background install finishes.
      FormClosing += (sender, e) => { if (working) e.Cancel = true; };
      LoadTargets(null);
      if (!string.IsNullOrEmpty(initial)) SetSource(initial);
      MapAppearance.Apply(this);
    }

    void SetSource(string path) {
      // Any existing directory is accepted, or an existing file whose extension is .zip in any
      // case. Otherwise only the status changes, and an earlier source stays selected.
      if (!Directory.Exists(path) && (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))) {
        status.Text = "Choose the map ZIP downloaded from the server.";
        return;
      }
      sourcePath = Path.GetFullPath(path);
      source.Text = "Selected map: " + Path.GetFileName(sourcePath);
      UpdateButton();
    }

    void LoadTargets(string preferredRoot) {
      // The previous selection is remembered so that a refresh can select the same folder again.
      var previous = targets.SelectedItem as MapDestination;
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // seen.Add returns false for a root already seen, so a custom profile that matches a
      // discovered one is searched only once.
      var found = Program.DiscoverProfiles().Concat(custom)
        .Where(p => seen.Add(p.Root))
        .SelectMany(ServerMaps.Find).ToList();
      targets.Items.Clear(); targets.Items.AddRange(found.Cast<object>().ToArray());
      // A profile root just picked with "Find profile…" wins first, then the previously selected
      // folder. If neither matches, an entry is auto-selected only when exactly one exists.
      var selected = found.FirstOrDefault(t => preferredRoot != null &&
        string.Equals(t.Profile.Root, preferredRoot, StringComparison.OrdinalIgnoreCase)) ??
        found.FirstOrDefault(t => previous != null &&
          string.Equals(t.Folder, previous.Folder, StringComparison.OrdinalIgnoreCase));
      if (selected != null) targets.SelectedItem = selected;
      else if (found.Count == 1) targets.SelectedIndex = 0;
      status.Text = found.Count == 0
        ? "No matching save yet. Join telnelor.mc.gg, close Minecraft, then click Refresh."
        : "";
      UpdateButton();
    }

    void UpdateButton() {
      install.Enabled = !working && sourcePath != null && targets.SelectedItem is MapDestination;
    }

    async Task InstallMap() {
      var target = targets.SelectedItem as MapDestination;
      if (working || sourcePath == null || target == null) return;
      if (MessageBox.Show(this, "Replace the Overworld map for " + target + " with " + Path.GetFileName(sourcePath) + "? Your waypoints will be preserved.", "Install map", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
      working = true;
      // Disabling these controls prevents the source or destination from changing while Install
      // runs.
      choose.Enabled = browse.Enabled = refresh.Enabled = targets.Enabled = false; UpdateButton();
      progress.Value = 0; progress.Visible = true; status.Text = "Checking map…";
      // Progress is created on the UI thread, so reports from the worker run there. Values are
      // clamped to 0–100, for example 130 becomes 100. Reports that arrive after working is
      // cleared are ignored so they cannot overwrite the final status.
      IProgress<Tuple<int, string>> reports = new Progress<Tuple<int, string>>(p => {
        if (!working) return;
        progress.Value = Math.Min(100, Math.Max(0, p.Item1)); status.Text = p.Item2;
      });
      try {
        // Task.Run keeps the window responsive during the install. The result is a backup path and
        // may be empty.
        string backup = await Task.Run(() => ServerMaps.Install(sourcePath, target, (n, s) => reports.Report(Tuple.Create(n, s))));
        status.Text = "JourneyMap is ready." + (string.IsNullOrEmpty(backup) ? "" : " Backup: " + backup);
      } catch (Exception ex) {
        // GetBaseException shows the innermost exception's message.
        status.Text = ex.GetBaseException().Message;
      } finally {
        // This cleanup runs on success and on failure, so the controls are always unlocked again.
        working = false; progress.Visible = false;
        choose.Enabled = browse.Enabled = refresh.Enabled = targets.Enabled = true; UpdateButton();
      }
    }
  }
}
