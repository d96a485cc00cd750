/*
 * Builds the member window from an embedded XAML control tree and embedded images, then lists
 * discovered profiles that have a mods subfolder. Buttons start a mod update, the map dialog, a
 * folder browse or an installer self-update, and drag-and-drop opens the map with one dropped
 * file. Slow work runs on Task.Run while the UI thread shows progress. The flags working,
 * checkingInstaller and closed are shared by the handlers: SetBusy sets working and locks the
 * controls, and async continuations check closed before touching the window. CheckInstaller runs
 * on load and keeps a verified newer manifest in installerManifest, which UpdateInstaller then
 * downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using Forms = System.Windows.Forms;
using Path = System.Windows.Shapes.Path;

namespace DalmeRen
{
    // Member-facing operations. MemberWindow.xaml, embedded as a resource, holds the control tree and
    // visual design; this class owns behavior.
    internal sealed class MemberWindow : Window
    {
        /// <summary>
        /// Root grid parsed from the XAML resource; Find resolves named elements in its namescope,
        /// so every name used here must exist in the XAML.
        /// </summary>
        private readonly Grid surface;
        private readonly ComboBox profiles;
        private readonly TextBlock placeholder;
        private readonly TextBlock status;
        private readonly Button update;
        private readonly Button browse;
        private readonly Button map;
        private readonly Path spinner;
        private readonly Path statusMark;
        private readonly Ellipse statusRing;
        /// <summary>
        /// True from SetBusy(true) until SetBusy(false); it blocks drops, window closing and a
        /// second update from starting.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set for the length of an installer check so checks cannot overlap and the AppUpdate chip
        /// stays disabled even if SetBusy(false) runs meanwhile.
        /// </summary>
        private bool checkingInstaller;
        /// <summary>
        /// Set by the Closed event; code resuming after an await checks it so it does not update a
        /// window that has already closed.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Raw manifest, kept only when its verified release is newer than the running version;
        /// null means there is nothing to install.
        /// </summary>
        private byte[] installerManifest;

        /// <summary>
        /// Read fresh at each use, so a system setting changed while the window is open takes
        /// effect on the next animation.
        /// </summary>
        private static bool Motion
        {
            get { return SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast; }
        }

        public MemberWindow()
        {
            Title = "TelneLor Installer";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var area = SystemParameters.WorkArea;
            // The size is clamped to the work area, e.g. a 1366×728 area gives Width 926 and
            // Height 728.
            Width = Math.Min(926, area.Width); Height = Math.Min(772, area.Height);
            MinWidth = Math.Min(420, area.Width); MinHeight = Math.Min(380, area.Height);
            var asm = Assembly.GetExecutingAssembly();
            // The XAML root must be a Grid, or this cast throws during construction.
            using (var xaml = asm.GetManifestResourceStream("MemberWindow.xaml"))
                surface = (Grid)XamlReader.Load(xaml);
            Content = surface;
            using (var stream = asm.GetManifestResourceStream("telnelor-group.png")) {
                var source = new BitmapImage();
                source.BeginInit();
                // OnLoad decodes during EndInit, so the image survives the stream being disposed
                // at the end of the using block; Freeze makes it immutable.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.DecodePixelWidth = 2560;
                source.StreamSource = stream;
                source.EndInit();
                source.Freeze();
                Find<Image>("GroupPhoto").Source = source;
            }
            using (var stream = asm.GetManifestResourceStream("Cyvivex.ico")) Icon = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            using (var stream = asm.GetManifestResourceStream("member-character.png")) {
                var character = new BitmapImage();
                character.BeginInit();
                character.CacheOption = BitmapCacheOption.OnLoad;
                character.StreamSource = stream;
                // Only the 479×675 region starting at (97,139) of the picture is decoded and
                // shown.
                character.SourceRect = new Int32Rect(97, 139, 479, 675);
                character.EndInit();
                character.Freeze();
                ((ImageBrush)Find<Rectangle>("Character").Fill).ImageSource = character;
            }
            using (var stream = asm.GetManifestResourceStream("map-pin.png")) {
                // The pin is used as an opacity mask, so its alpha channel cuts the shape of the
                // rectangle's fill.
                var pin = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                ((ImageBrush)Find<Rectangle>("MapPin").OpacityMask).ImageSource = pin;
            }

            profiles = Find<ComboBox>("Profiles"); placeholder = Find<TextBlock>("Placeholder");
            status = Find<TextBlock>("Status"); statusMark = Find<Path>("StatusMark"); statusRing = Find<Ellipse>("StatusRing"); spinner = Find<Path>("Spinner");
            browse = Find<Button>("Browse");
            update = Find<Button>("Update");
            map = Find<Button>("Map");
            // Case-insensitive, so a root reported twice with different casing is listed once;
            // seen.Add only runs for roots that have a mods folder.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Choice choice in Program.DiscoverProfiles())
                if (Directory.Exists(System.IO.Path.Combine(choice.Root, "mods")) && seen.Add(choice.Root)) profiles.Items.Add(choice);
            profiles.SelectionChanged += (s, e) => placeholder.Visibility = profiles.SelectedItem == null ? Visibility.Visible : Visibility.Collapsed;
            // Selecting here raises SelectionChanged, which hides the placeholder; with zero or
            // several profiles the user must pick one.
            if (profiles.Items.Count == 1) profiles.SelectedIndex = 0;
            browse.Click += (s, e) => Browse();
            update.Click += async (s, e) => await UpdateMods();
            map.Click += (s, e) => OpenMap(null);
            Find<Button>("AppUpdate").Click += async (s, e) => await UpdateInstaller();
            Closed += (s, e) => closed = true;
            AllowDrop = true;
            // Copy is offered only when idle and the data holds files; Drop applies the rest of
            // the checks.
            PreviewDragOver += (sender, e) => { e.Effects = working || !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; };
            Drop += (sender, e) => {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Exactly one existing file opens the map with that path; folders and multiple
                // files are ignored.
                if (!working && files != null && files.Length == 1 && File.Exists(files[0])) OpenMap(files[0]);
            };
            // Closing is refused while working, so a running update or download is never cut short
            // by the window closing.
            Closing += (sender, e) => { if (working) e.Cancel = true; };
            SizeChanged += (s, e) => ArrangePage();
            // Layout runs first so ActualWidth is real, then the hero and both cards fade in,
            // staggered by 0, 40 and 85 ms.
            Loaded += (s, e) => {
                ArrangePage();
                if (Motion) { Enter(Find<Grid>("HeroInner"), 0, false); Enter(Find<Grid>("ModsCard"), 40, true); Enter(Find<Grid>("MapCard"), 85, true); }
            };
            Loaded += async (s, e) => await CheckInstaller();
            // Each button gets its own transform: hovering lifts it 1.5 px in 120 ms, and leaving
            // either animates back or, with motion off, a null animation clears it to the base
            // value 0.
            foreach (var button in new[] { update, map, browse }) {
                var lift = new TranslateTransform(); button.RenderTransform = lift;
                button.MouseEnter += (s, e) => { if (Motion) lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-1.5, TimeSpan.FromMilliseconds(120))); };
                button.MouseLeave += (s, e) => lift.BeginAnimation(TranslateTransform.YProperty, Motion ? new DoubleAnimation(0, TimeSpan.FromMilliseconds(140)) : null);
            }
        }
        /// <summary>
        /// Wraps this window's HWND so WinForms dialogs open modal to it.
        /// </summary>
        private sealed class DialogOwner : Forms.IWin32Window { public IntPtr Handle { get; private set; } public DialogOwner(Window w) { Handle = new WindowInteropHelper(w).Handle; } }
        private T Find<T>(string name) where T : FrameworkElement { return (T)surface.FindName(name); }
        /// <summary>
        /// Fades from 0 to 1 over 260 ms after delay; with lift it also slides up from 8 px.
        /// Opacity is set to 0 first so the element stays hidden during BeginTime, when the
        /// animation has not yet begun.
        /// </summary>
        private static void Enter(FrameworkElement control, int delay, bool lift)
        {
            if (lift) control.RenderTransform = new TranslateTransform();
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = ease };
            control.Opacity = 0;
            control.BeginAnimation(UIElement.OpacityProperty, animation);
            if (lift) control.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(260)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = ease });
        }
        // Preserve the mockup composition while staying fully visible in medium windows. Below 710px
        // the grid physically rearranges; every access path and control remains reachable.
        private void ArrangePage()
        {
            // A width of 0, before the first layout, counts as wide; e.g. 650 stacks and 926 does
            // not.
            bool stacked = surface.ActualWidth > 0 && surface.ActualWidth < 710;
            var actions = Find<Grid>("Actions");
            Find<TextBlock>("ModsHeading").FontSize = stacked ? 20 : 25;
            actions.ColumnDefinitions[0].Width = new GridLength(stacked ? 2.9 : 1.02, GridUnitType.Star);
            actions.ColumnDefinitions[1].Width = new GridLength(stacked ? 5 : 18);
            Grid.SetColumnSpan(Find<Grid>("MapCard"), stacked ? 3 : 1);
            Grid.SetRowSpan(Find<Canvas>("CharacterPanel"), stacked ? 1 : 2);
            actions.Margin = new Thickness(stacked ? 14 : 30, 0, stacked ? 14 : 30, 0);
            Find<Grid>("ModsCard").Margin = new Thickness(0, stacked ? 13 : 20, 0, 0);
            Find<Grid>("HeroInner").Margin = new Thickness(stacked ? 20 : 36, 16, stacked ? 12 : 32, 17);
            Find<TextBlock>("Brand").FontSize = stacked ? 35 : 57;
            Find<TextBlock>("Brand").LineHeight = stacked ? 41 : 65;
            Find<TextBlock>("Product").FontSize = stacked ? 33 : 49;
        }

        /// <summary>
        /// Parses a hex colour into a new brush on every call.
        /// </summary>
        private static SolidColorBrush Ink(string value) { return (SolidColorBrush)new BrushConverter().ConvertFromString(value); }

        private void SetStatus(string message, bool error, bool success)
        {
            status.Text = message;
            var brush = Ink(error ? "#983F34" : success ? "#2E664A" : "#485C50");
            status.Foreground = brush; statusRing.Stroke = brush; statusMark.Stroke = brush;
            // The path draws a check mark for success, an exclamation mark for error and an info
            // mark otherwise.
            statusMark.Data = Geometry.Parse(success ? "M4,8 L7,11 12,5" : error ? "M8,4 V9 M8,11 V11.4" : "M8,7 V11 M8,4.6 V4.9");
        }
        private void SetBusy(bool value)
        {
            working = value;
            profiles.IsEnabled = browse.IsEnabled = map.IsEnabled = update.IsEnabled = !value;
            // The chip stays disabled while a check is running, even when the window is not busy.
            Find<Button>("AppUpdate").IsEnabled = !value && !checkingInstaller;
            statusMark.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            spinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // The XAML must give the spinner a RotateTransform; passing null stops the rotation
            // when idle or when motion is off.
            var spin = (RotateTransform)spinner.RenderTransform;
            spin.BeginAnimation(RotateTransform.AngleProperty, value && Motion ? new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(850)) { RepeatBehavior = RepeatBehavior.Forever } : null);
        }
        private void Browse()
        {
            var dialog = new Forms.FolderBrowserDialog { Description = "Select the Minecraft profile folder that contains mods." };
            try {
                if (dialog.ShowDialog(new DialogOwner(this)) != Forms.DialogResult.OK) return;
                var root = new DirectoryInfo(dialog.SelectedPath);
                // Choosing the mods folder itself steps up to its parent, so Root is always the
                // profile folder.
                if (root.Name.Equals("mods", StringComparison.OrdinalIgnoreCase) && root.Parent != null) root = root.Parent;
                if (!Directory.Exists(System.IO.Path.Combine(root.FullName, "mods"))) { SetStatus("That folder has no mods folder.", true, false); return; }
                var choice = new Choice { Name = root.FullName, Root = root.FullName };
                profiles.Items.Add(choice); profiles.SelectedItem = choice; SetStatus("Close Minecraft before updating mods or map.", false, false);
            } finally { dialog.Dispose(); }
        }
        /// <summary>
        /// With a null path the map opens without a file; the dialog is disposed once it closes.
        /// </summary>
        private void OpenMap(string path) { using (var map = Program.Map(path)) map.ShowDialog(new DialogOwner(this)); }

        // Reads and verifies the installer manifest. A failure turns the chip into a retry.
        private async Task CheckInstaller()
        {
            // Skipped while busy, so a check never reports results during an update.
            if (checkingInstaller || working) return;
            checkingInstaller = true;
            var chip = Find<Button>("AppUpdate");
            chip.IsEnabled = false; chip.Content = "Checking installer…";
            try {
                // Only the fetch runs off the UI thread; a failure in fetch, Verify or version
                // parsing lands in the catch and turns the chip into a retry.
                var manifest = await Task.Run(() => InstallerUpdate.FetchManifest());
                var release = InstallerUpdate.Verify(manifest);
                if (closed) return;
                // For example, release "1.4.0" against a current 1.3.2 keeps the manifest; an
                // equal or older version clears it.
                installerManifest = new Version(release.version) > InstallerUpdate.Current ? manifest : null;
                chip.Content = installerManifest == null ? "Installer up to date · Check again" : "Update installer";
                // ToString(3) shows major.minor.build, e.g. 1.3.2.
                chip.ToolTip = "Installed version " + InstallerUpdate.Current.ToString(3);
            } catch {
                if (!closed) { chip.Content = "Retry installer update check"; chip.ToolTip = "Could not check downloads.example. Click to try again."; }
            } finally {
                // The chip is re-enabled only when no update is running; otherwise SetBusy(false)
                // does it later.
                checkingInstaller = false; if (!closed) chip.IsEnabled = !working;
            }
        }

        private async Task UpdateInstaller()
        {
            if (working) return;
            // With no stored manifest a check runs first; the second test returns if the check
            // failed or found nothing newer.
            if (installerManifest == null) await CheckInstaller();
            if (installerManifest == null) return;
            SetBusy(true); SetStatus("Downloading the installer update…", false, false);
            try {
                var downloaded = await Task.Run(() => InstallerUpdate.Download(installerManifest));
                // SetBusy(false) must come before Close, because the Closing handler cancels while
                // working.
                InstallerUpdate.RestartWith(downloaded);
                SetBusy(false); Close();
            } catch (Exception ex) { SetStatus("Installer update failed. " + ex.GetBaseException().Message, true, false); }
            finally { if (!closed) SetBusy(false); }
        }

        private async Task UpdateMods()
        {
            if (working) return;
            var choice = (Choice)profiles.SelectedItem;
            // With nothing selected, an empty list opens the folder browser and a non-empty one
            // opens the drop-down.
            if (choice == null) { if (profiles.Items.Count == 0) Browse(); else { profiles.Focus(); profiles.IsDropDownOpen = true; } return; }
            SetBusy(true); SetStatus("Checking for mod updates…", false, false);
            // Progress created on the UI thread posts reports back to it; the working test drops
            // late reports so they cannot overwrite the final message.
            var report = new Progress<string>(s => { if (working) SetStatus(s, false, false); });
            // The string returned by ModUpdate.Online is shown as success. Errors map as follows:
            // WebException gives a network message, an IOException that is not an
            // InvalidDataException gives a close-Minecraft hint, and anything else shows its base
            // message.
            try { SetStatus(await Task.Run(() => ModUpdate.Online(choice.Root, ((IProgress<string>)report).Report)), false, true); }
            catch (Exception ex) { SetStatus(ex is WebException ? "Could not reach TelneLor downloads. Try again in a moment." : ex is IOException && !(ex is InvalidDataException) ? "Update could not finish. Close Minecraft and try again. " + ex.Message : ex.GetBaseException().Message, true, false); }
            finally { SetBusy(false); }
        }
    }
}
