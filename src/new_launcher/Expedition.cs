/*
 * Draws a borderless WPF launcher on a fixed 1280×800 canvas that a Viewbox scales to the window,
 * with sidebar tabs that rebuild a shared `content` canvas for each page. Long actions go through
 * Work, whose `busy` flag blocks navigation, window closing and re-entry, and which resets the
 * progress bar and chevrons afterwards. Playing goes either to the official Minecraft launcher
 * through OfficialLauncher and GameRuntime, or to a CurseForge or Modrinth profile. That profile
 * is found on disk, imported, or synced by a bundled PowerShell script. Main picks a self-test,
 * preparation, preview-rendering or normal mode from its arguments, and holds a named mutex so
 * only one normal window runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

internal sealed class Expedition : Window {
    /// <summary>
    /// `scene` is the fixed-size root; `content` is replaced on every page change by Page; `gate`
    /// holds the portal artwork; `waves` is the rotating layer inside it.
    /// </summary>
    Canvas scene, content, gate, waves;
    TextBlock status, network, accountLabel, versionLabel;
    Button connect, play;
    ProgressBar progress;
    Settings settings;
    GameRuntime runtime;
    /// <summary>
    /// Maps a tab key to its sidebar button so SelectTab can restyle every tab at once.
    /// </summary>
    readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
    DispatcherTimer animation, statusTimer;
    /// <summary>
    /// Filled by BuildGate with one polygon per chevron, in rotation order, so the animation and
    /// Work can recolor them by index.
    /// </summary>
    List<Polygon> chevrons = new List<Polygon>();
    /// <summary>
    /// The pivot 265,265 is the centre of the 530×530 gate canvas, so the clipped water spins
    /// around the portal centre and not its corner.
    /// </summary>
    RotateTransform waterRotation = new RotateTransform(0, 265, 265);
    /// <summary>
    /// `busy` is set and cleared only by Work; `querying` stops status queries from overlapping;
    /// `preview` disables timers and network queries for screenshot runs.
    /// </summary>
    bool busy, querying, preview;
    /// <summary>
    /// Grows by 0.035 on each animation tick and drives rotation, wave opacity and the chevron
    /// count.
    /// </summary>
    double phase;
    readonly Brush ink = Brush("#EEF1F2"), muted = Brush("#BED0E8"), gold = Brush("#86BEFF");
    /// <summary>
    /// A JSON map from a lowercased launcher kind to the profile folder last synced for it.
    /// </summary>
    string ExternalState { get { return Path.Combine(Data.Root, "external-profiles.json"); } }
    /// <summary>
    /// Returns an empty string when the state file does not exist yet, which FindExternal then
    /// treats as a missing folder.
    /// </summary>
    string SavedExternal(string kind) {
        if (!File.Exists(ExternalState)) return "";
        return Data.Str(Data.Read(ExternalState), kind.ToLowerInvariant());
    }
    /// <summary>
    /// Read-modify-write, so saving one kind keeps the entries already stored for the other kinds.
    /// </summary>
    void RememberExternal(string kind, string path) {
        var map = File.Exists(ExternalState) ? Data.Read(ExternalState) : Data.Map(null);
        map[kind.ToLowerInvariant()] = path;
        Data.Write(ExternalState, map);
    }
    /// <summary>
    /// Collects candidate Modrinth data folders in this order: the THESEUS_CONFIG_DIR variable,
    /// then each existing combination of the two app-data folders and three folder names, then any
    /// custom directory read from a .db file in those roots. Duplicates are dropped
    /// case-insensitively, so the same folder reached twice is scanned once.
    /// </summary>
    List<string> ModrinthRoots() {
        var roots = new List<string>();
        var custom = Environment.GetEnvironmentVariable("THESEUS_CONFIG_DIR");
        if (!string.IsNullOrEmpty(custom)) roots.Add(custom);
        foreach (var k in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            foreach (var n in new[] { "com.modrinth.theseus", "ModrinthApp", "Modrinth App" }) {
                var p = Path.Combine(Environment.GetFolderPath(k), n);
                if (Directory.Exists(p)) roots.Add(p);
            }
        // Iterates over a snapshot because the loop appends to `roots`; an error reading one root
        // skips only that root's databases.
        foreach (var r in roots.ToArray()) try {
            foreach (var db in Directory.GetFiles(r, "*.db")) {
                var loc = ModrinthLocation.ReadCustomDir(db);
                if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)) roots.Add(loc);
            }
        } catch {}
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// A folder counts as this pack's profile only when its marker JSON matches the pack id,
    /// Minecraft and Forge values exactly; a missing or unreadable marker makes it false.
    /// </summary>
    bool IsOurProfile(string path) {
        try {
            var meta = Data.Read(Path.Combine(path, ".stargate-expedition.json"));
            return Data.Str(meta, "packId") == "stargate-expedition" && Data.Str(meta, "minecraft") == "1.20.1" && Data.Str(meta, "forge") == "47.4.26";
        } catch { return false; }
    }
    /// <summary>
    /// For CurseForge, reads the instance list kept by the CurseForge agent and returns the first
    /// install path whose marker matches, as a full path with trailing backslashes trimmed; any
    /// read or parse error gives "". For the other kinds, the remembered folder wins when it still
    /// passes IsOurProfile; otherwise the first matching folder under each root's "profiles"
    /// directory is returned.
    /// </summary>
    string FindExternal(string kind) {
        if (kind == "CurseForge") {
            var cfInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CurseForge/agent/GameInstances/MinecraftGameInstance.json");
            try {
                foreach (var item in Data.Arr(Data.Json.DeserializeObject(File.ReadAllText(cfInstall))))
                {
                    var p = Data.Str(item, "installPath");
                    if (Directory.Exists(p) && IsOurProfile(p)) return Path.GetFullPath(p).TrimEnd('\\');
                }
            } catch {}
            return "";
        }
        var saved = SavedExternal(kind);
        if (Directory.Exists(saved) && IsOurProfile(saved)) return saved;
        foreach (var root in ModrinthRoots().Select(r => Path.Combine(r, "profiles"))) {
            if (Directory.Exists(root)) foreach (var dir in Directory.GetDirectories(root)) if (IsOurProfile(dir)) return dir;
        }
        return "";
    }
    /// <summary>
    /// Starts the CurseForge executable from its per-user install path when present; otherwise
    /// falls back to the launcher's URI scheme through Data.Open.
    /// </summary>
    void OpenExternal(string kind) {
        if (kind == "CurseForge") {
            var cf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs/CurseForge Windows/CurseForge.exe");
            if (File.Exists(cf)) Process.Start(new ProcessStartInfo(cf) { UseShellExecute = true });
            else Data.Open("curseforge://");
        } else Data.Open("modrinth://");
    }
    /// <summary>
    /// When a profile already exists, it is synced by the engine script and remembered. Otherwise
    /// CurseForge gets a copied ZIP plus instructions thrown as an exception, and Modrinth gets an
    /// exported .mrpack. The .mrpack is opened, and the folders are polled until the import
    /// finishes. Callers wrap this in Work, so every thrown message reaches the user as a notice.
    /// </summary>
    async Task<string> EnsureExternal(string kind) {
        var existing = FindExternal(kind);
        if (!string.IsNullOrEmpty(existing)) {
            await RunProfileEngine("Sync" + kind, existing);
            RememberExternal(kind, existing);
            return existing;
        }
        // Only non-CurseForge kinds are exported by the script; the CurseForge ZIP is taken
        // prebuilt from the bundle below.
        if (kind != "CurseForge") await RunProfileEngine("Export" + kind, null);
        var version = Data.Str(Data.Read(Path.Combine(Data.Bundle, "pack.json")), "version");
        // The path must match what the engine writes: for version "1.4" and kind "Modrinth" it is
        // exports/Stargate-Expedition-1.4-modrinth.mrpack under Data.Root.
        var artifact = Path.Combine(Data.Root, "exports/Stargate-Expedition-" + version + "-" + kind.ToLowerInvariant() + (kind == "CurseForge" ? ".zip" : ".mrpack"));
        if (kind == "CurseForge") {
            Directory.CreateDirectory(Path.GetDirectoryName(artifact));
            File.Copy(Path.Combine(Data.Bundle, "profiles/Stargate-Expedition-" + version + "-curseforge.zip"), artifact, true);
            OpenExternal(kind);
            // Explorer's "/select," switch opens the exports folder with the ZIP highlighted for
            // the manual import.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select," + GameRuntime.WindowsQuote(artifact)) { UseShellExecute = true });
            // The exception is the way out of this path: Work shows the text, and the next click
            // finds the imported profile through FindExternal instead of coming here.
            throw new Exception("Première installation : dans CurseForge, ouvre Minecraft → Créer un profil → Importer et sélectionne le ZIP Stargate Expedition préparé. Après l’import, reclique sur Traverser la porte : le profil sera détecté automatiquement et les mises à jour utiliseront ce même profil.");
        }
        if (ModrinthRoots().Count == 0)
            throw new Exception("Installe et ouvre Modrinth App une première fois.");
        Report("Confirme l’import du pack local dans Modrinth si demandé.");
        // Shell-executing the .mrpack hands it to whatever program is associated with the
        // extension.
        Process.Start(new ProcessStartInfo(artifact) { UseShellExecute = true });
        // Polls every 2 seconds for at most 15 minutes, which is about 450 checks before giving
        // up.
        var deadline = DateTime.UtcNow.AddMinutes(15);
        while (DateTime.UtcNow < deadline) {
            await Task.Delay(2000);
            var found = FindExternal(kind);
            if (!string.IsNullOrEmpty(found)) {
                var mods = Data.Arr(Data.Get(Data.Read(Path.Combine(Data.Bundle, "pack.json")), "mods"));
                // Hashing runs on the thread pool to keep the UI responsive; All stops at the
                // first mod file that is missing or whose SHA256 differs from pack.json.
                bool complete = await Task.Run(() => mods.All(m => { var file = Path.Combine(found, "mods/" + Data.Str(m, "name")); return File.Exists(file) && Data.Hash(file, "SHA256") == Data.Str(m, "sha256"); }));
                // A profile folder can appear before the import has finished writing mods, so it
                // is remembered and returned only once every file is verified.
                if (complete) { RememberExternal(kind, found); return found; }
            }
        }
        throw new Exception("Modrinth n’a pas terminé l’import. Vérifie sa fenêtre puis réessaie.");
    }
    async Task CreateAutomaticProfile(string kind) {
        await Work(async () => {
            await EnsureExternal(kind);
            OpenExternal(kind);
            Report("Profil " + kind + " synchronisé. Les prochaines mises à jour utiliseront ce même profil.");
        });
    }
    async Task PlayExternal(string kind) {
        await Work(async () => {
            // Settings are saved before the profile work, so a failure during sync or import does
            // not lose pending changes.
            settings.Save();
            await EnsureExternal(kind);
            OpenExternal(kind);
            Report("Profil " + kind + " mis à jour. Lance Stargate Expedition dans " + kind + ".");
        });
    }
    /// <summary>
    /// Brushes are frozen so they can be shared and cannot be changed later.
    /// </summary>
    static SolidColorBrush Brush(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

    /// <summary>
    /// Build order matters: settings must load before Home reads `settings.Launcher`, BuildGate
    /// must create `gate` and `waves` before Home and the timer use them, and Footer creates
    /// `status` and `progress` used by Report and Work.
    /// </summary>
    public Expedition(bool isPreview = false) {
        preview = isPreview;
        Title = "Stargate Expedition"; Width = 1280; Height = 800; MinWidth = 960; MinHeight = 600;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush("#080F17");
        if (File.Exists(Path.Combine(Data.Bundle, "stargate.ico"))) Icon = BitmapFrame.Create(new Uri(Path.Combine(Data.Bundle, "stargate.ico")));
        settings = Settings.Load(); runtime = new GameRuntime();
        scene = new Canvas { Width = 1280, Height = 800, ClipToBounds = true, Background = Brush("#080F17") };
        // Every coordinate in this class is in 1280×800 design pixels; the Viewbox scales the
        // whole scene uniformly to the real window size.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = scene };
        DrawSpace(); DrawSidebar(); Header(); BuildGate(); Home(); Footer();
        animation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // At 50 ms per tick the water turns 0.14° per tick (2.8°/s), and the wave opacity swings
        // between 0.01 and 0.04. While busy, `lit` = floor(phase×2) mod 10, so it steps about
        // every 14 ticks through 0 to 9. With nine chevrons, 9 lights them all and 0 lights none.
        animation.Tick += (_,__) => { phase += .035; waterRotation.Angle = phase * 4; waves.Opacity = .025 + Math.Sin(phase) * .015; if (busy) { int lit = (int)(phase*2)%10; for (int i=0;i<chevrons.Count;i++) chevrons[i].Fill = Brush(i < lit ? "#FFAD5A" : "#745640"); } };
        if (settings.Animate && !preview) animation.Start();
        statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        statusTimer.Tick += async (_,__) => await RefreshStatus();
        // Preview windows never query the server; the normal window queries once on load and then
        // every 45 seconds.
        if (!preview) Loaded += async (_, __) => { await RefreshStatus(); statusTimer.Start(); };
        // Closing is refused while an operation runs, so a script or install is not cut off
        // mid-way; otherwise both timers are stopped.
        Closing += (sender, e) => {
            if (busy) {
                e.Cancel = true;
                Notice("Préparation en cours", "Attends la fin de l’opération avant de fermer le launcher.");
                return;
            }
            animation.Stop();
            statusTimer.Stop();
        };
    }
    static void At(Canvas canvas, UIElement element, double x, double y) { Canvas.SetLeft(element, x); Canvas.SetTop(element, y); canvas.Children.Add(element); }
    TextBlock Text(Canvas parent, string text, double x, double y, double width, double size, Brush color = null, FontWeight? weight = null) {
        // Text wraps within `width`, and the colour falls back to `ink` when none is given.
        var block = new TextBlock { Text = text, Width = width, FontSize = size, FontFamily = new FontFamily("Segoe UI"), Foreground = color ?? ink, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        At(parent, block, x, y); return block;
    }
    Border Panel(Canvas parent, double x, double y, double w, double h, string fill, string stroke = null, double corner = 0) {
        // A null stroke gives no border brush and zero thickness.
        var border = new Border { Width = w, Height = h, Background = Brush(fill), CornerRadius = new CornerRadius(corner), BorderBrush = stroke == null ? null : Brush(stroke), BorderThickness = new Thickness(stroke == null ? 0 : 1) };
        At(parent, border, x, y); return border;
    }
    /// <summary>
    /// An angle of 90 makes the gradient run from top to bottom.
    /// </summary>
    static Brush Blue() { var b = new LinearGradientBrush(Color.FromRgb(35, 133, 255), Color.FromRgb(24, 68, 219), 90); b.Freeze(); return b; }
    /// <summary>
    /// Builds a button with its own template so the rounded border binds to the button's
    /// Background, BorderBrush, BorderThickness and Padding. `Tag` keeps the resting brush that
    /// MouseLeave restores, and SelectTab rewrites it. Widths of 40 or less, such as the 28-pixel
    /// minimise and close buttons, get no padding and a larger glyph.
    /// </summary>
    Button Button(Canvas parent, string label, double x, double y, double w, double h, bool primary = false) {
        Brush fill = primary ? Blue() : Brush("#F00B1930");
        var b = new Button { Content = label, Width = w, Height = h, FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI"), Foreground = Brush("#F5F8FF"), Background = fill, Tag = fill, BorderBrush = primary ? Brush("#6FABFF") : Brush("#526E9D"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Padding = new Thickness(10, 6, 10, 6) };
        if (w <= 40) { b.Padding = new Thickness(0); b.FontSize = 16; }
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(primary ? 19 : 12));
        // TemplateBinding makes later Background changes on the button, from hover or tab
        // selection, show in the rounded border.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // A disabled button drops to 45% opacity, and keyboard focus gets a thicker highlighted
        // border in place of the default focus visual.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, .45));
        template.Triggers.Add(disabled);
        var keyboardFocus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        keyboardFocus.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#56DEFF")));
        keyboardFocus.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        template.Triggers.Add(keyboardFocus);
        b.Template = template;
        b.MouseEnter += (_,__) => b.Background = primary ? new LinearGradientBrush(Color.FromRgb(63, 159, 255), Color.FromRgb(42, 91, 235), 90) : Brush("#193B68");
        b.MouseLeave += (_,__) => b.Background = (Brush)b.Tag;
        At(parent, b, x, y); return b;
    }
    Button Navigation(string key, string label, string icon, double y) {
        var b = Button(scene, label, 18, y, 176, 48); b.FontSize = 12;
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18, Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // The icon and label stack replaces the string content set by Button, and the button is
        // registered under `key` for SelectTab.
        b.Content = stack; nav[key] = b; return b;
    }
    /// <summary>
    /// Updates Tag as well as Background, so moving the mouse off a tab restores its selected or
    /// unselected look and not a stale one.
    /// </summary>
    void SelectTab(string key) { foreach (var kv in nav) { var brush = kv.Key == key ? Blue() : Brush("#F00B1930"); kv.Value.Tag = brush; kv.Value.Background = brush; kv.Value.BorderBrush = Brush(kv.Key == key ? "#69C6FF" : "#526E9D"); } }
    void DrawSpace() {
        // DecodePixelWidth caps the decoded background at 1920 pixels wide, and OnLoad reads the
        // whole file during EndInit so it is not held open.
        var image = new BitmapImage(); image.BeginInit(); image.DecodePixelWidth = 1920; image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(Path.Combine(Data.Bundle, "background.jpg")); image.EndInit(); image.Freeze();
        At(scene, new Image { Width = 1280, Height = 800, Source = image, Stretch = Stretch.UniformToFill }, 0, 0);
        var left = new LinearGradientBrush { StartPoint = new Point(0,0), EndPoint = new Point(1,0), GradientStops = new GradientStopCollection { new GradientStop(Color.FromArgb(80, 3, 10, 24), 0), new GradientStop(Color.FromArgb(30, 3, 10, 24), .55), new GradientStop(Color.FromArgb(120, 3, 10, 24), 1) } };
        At(scene, new System.Windows.Shapes.Rectangle { Width = 1280, Height = 800, Fill = left }, 0, 0);
        Panel(scene, 0, 0, 212, 800, "#F008142A", "#3E5C84");
        Panel(scene, 228, 30, 1023, 116, "#E80A1831", "#425B84", 16);
    }
    void DrawSidebar() {
        var emblem = new Canvas { Width = 66, Height = 66 }; At(scene, emblem, 31, 38);
        var ring = new Ellipse { Width = 48, Height = 48, Stroke = gold, StrokeThickness = 2 }; At(emblem, ring, 0, 0);
        var chevron = new Polyline { Points = new PointCollection { new Point(10, 36), new Point(24, 12), new Point(37, 36) }, Stroke = gold, StrokeThickness = 2 };
        emblem.Children.Add(chevron);
        var pointer = new Ellipse { Width = 5, Height = 5, Fill = gold }; At(emblem, pointer, 21.5, 4);
        Text(scene, "SGC", 91, 40, 80, 23, gold, FontWeights.SemiBold);
        Text(scene, "EXPEDITION", 91, 68, 92, 9, muted, FontWeights.SemiBold);

        Text(scene, "NAVIGATION", 28, 157, 160, 10, muted, FontWeights.SemiBold);
        // Each tab click does nothing while an operation is running, so the page cannot be rebuilt
        // under an active Work call.
        var home = Navigation("home", "ACCUEIL", "\uE80F", 187); home.Click += (_,__) => { if (!busy) Home(); };
        var install = Navigation("install", "INSTALLATION", "\uE896", 247); install.Click += (_,__) => { if (!busy) Installation(); };
        var options = Navigation("options", "RÉGLAGES", "\uE713", 307); options.Click += (_,__) => { if (!busy) Options(); };
        var community = Navigation("community", "COMMUNAUTÉ", "\uE716", 367); community.Click += (_,__) => { if (!busy) Community(); };
        var profiles = Navigation("profiles", "AUTRES LAUNCHERS", "\uE8F1", 427); profiles.Click += (_,__) => { if (!busy) Profiles(); };
        var atmosphere = Text(scene, "STARGATE\nCREATE\nEXPLORATION", 29, 532, 160, 13, muted, FontWeights.SemiBold); atmosphere.LineHeight = 27;
        Panel(scene, 22, 699, 174, 1, "#49638B");
        accountLabel = Text(scene, "VOYAGEUR", 29, 720, 160, 14, ink, FontWeights.SemiBold);
        Text(scene, "ORBITE / 0.6.2", 29, 750, 160, 9, muted);
    }
    void Header() {
        var top = new Border { Width = 1023, Height = 33, Background = Brush("#080F17"), Opacity = .2 }; At(scene, top, 198, 0);
        // With WindowStyle.None there is no title bar, so this strip drags the window; the
        // button-state check guards DragMove, which throws if the left button is not down.
        top.MouseLeftButtonDown += (_,__) => { if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove(); };
        Text(scene, "STARGATE COMMAND  /  VOIE LACTÉE", 236, 43, 650, 11, gold, FontWeights.SemiBold);
        Text(scene, "STARGATE EXPEDITION", 235, 64, 720, 30, ink, FontWeights.SemiBold);
        Text(scene, "LE VOYAGE COMMENCE ICI", 237, 109, 650, 10, muted, FontWeights.SemiBold);
        // This button opens the official launcher without the verify-and-launch step that Play
        // uses.
        connect = Button(scene, "LAUNCHER MINECRAFT", 1022, 55, 217, 38); connect.Click += async (_,__) => await OpenOfficial(false);
        var min = Button(scene, "—", 1192, 6, 28, 24); min.Click += (_,__) => WindowState = WindowState.Minimized;
        var close = Button(scene, "×", 1230, 6, 28, 24); close.Click += (_,__) => Close();
    }
    /// <summary>
    /// Stacks four layers on the gate canvas: the base image; a copy clipped to a circle of radius
    /// 169 that rotates as the water; an unrotated copy clipped to the chevron shapes so they stay
    /// above the water; and coloured polygons of the same shapes.
    /// </summary>
    void BuildGate() {
        gate = new Canvas { Width = 530, Height = 530 }; At(scene, gate, 263, 165);
        var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.UriSource = new Uri(Path.Combine(Data.Bundle, "stargate.png")); source.EndInit(); source.Freeze();
        var image = new Image { Width = 530, Height = 530, Source = source, Stretch = Stretch.Uniform }; gate.Children.Add(image);
        waves = new Canvas { Width = 530, Height = 530, RenderTransform = waterRotation, Clip = new EllipseGeometry(new Point(265,265), 169, 169) };
        waves.Children.Add(new Image { Width = 530, Height = 530, Source = source, Stretch = Stretch.Uniform });
        gate.Children.Add(waves);
        Glyphs.Add(gate);
        var inner = new GeometryGroup();
        // Nine copies of one five-sided outline start at the top edge, each rotated a further 40°
        // around the centre, so they cover 9×40 = 360°.
        for (int i = 0; i < 9; i++) {
            var group = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(243, 0), IsClosed = true, IsFilled = true };
            foreach (var p in new[] { new Point(288, 0), new Point(291, 37), new Point(277, 71), new Point(252, 71), new Point(238, 37) }) figure.Segments.Add(new LineSegment(p, true));
            group.Figures.Add(figure); group.Transform = new RotateTransform(i * 40, 265, 265); inner.Children.Add(group);
        }
        var top = new Image { Width = 530, Height = 530, Source = source, Stretch = Stretch.Uniform, Clip = inner }; gate.Children.Add(top);
        // Each polygon reuses its geometry's points, with StartPoint prepended because the
        // segments list only the following points, and reuses its rotation, so it sits exactly
        // over the clipped chevron.
        foreach (PathGeometry g in inner.Children) { var c = new Polygon { Points = new PointCollection(g.Figures[0].Segments.Cast<LineSegment>().Select(l => l.Point).Prepend(g.Figures[0].StartPoint)), Fill = Brush("#FFAD5A"), RenderTransform = g.Transform }; gate.Children.Add(c); chevrons.Add(c); }
    }
    void Ring(double offset, double size, Brush fill, Brush stroke, double thickness) {
        var ellipse = new Ellipse { Width = size, Height = size, Fill = fill, Stroke = stroke, StrokeThickness = thickness };
        At(gate, ellipse, offset, offset);
    }
    /// <summary>
    /// Removes the previous page canvas before adding a new one at 236,160; `full` false skips the
    /// background panel, which Home draws itself.
    /// </summary>
    void Page(bool full = true) {
        if (content != null) scene.Children.Remove(content);
        content = new Canvas { Width = 1003, Height = 536 };
        At(scene, content, 236, 160);
        if (full) Panel(content, -8, 12, 1012, 533, "#F0091830", "#49638B", 16);
    }
    void Home() {
        Page(false); SelectTab("home");
        // Only Home shows the gate; every other page collapses it.
        gate.Visibility = Visibility.Visible;
        Panel(content, 575, 24, 429, 516, "#F0091830", "#49638B", 18);
        Text(content, "EXPLORER  ·  CONSTRUIRE  ·  VOYAGER", 593, 43, 405, 10, gold, FontWeights.SemiBold);
        var heading = Text(content, "UNE PORTE.\nDES MONDES\nÀ DÉCOUVRIR.", 590, 87, 403, 36, ink, FontWeights.SemiBold);
        heading.LineHeight = 48;
        Text(content, "Traversez la galaxie. Bâtissez avec Create.\nPrenez les commandes de votre fusée.", 593, 249, 390, 14, muted).LineHeight = 23;
        var launcherChoice = new ComboBox{Width=382,Height=34,FontSize=14};
        foreach (var choice in new[]{"Minecraft officiel","CurseForge","Modrinth"}) launcherChoice.Items.Add(choice);
        // The saved choice is selected before the SelectionChanged handler is attached, so
        // building the page does not trigger a save.
        launcherChoice.SelectedItem = settings.Launcher;At(content,launcherChoice,593,305);
        launcherChoice.SelectionChanged += (_,__) => { settings.Launcher = Convert.ToString(launcherChoice.SelectedItem); settings.Save(); };
        play = Button(content, "TRAVERSER LA PORTE  →", 593, 350, 382, 59, true); play.FontSize = 15; play.Click += async (_,__) => await Play();
        var install = Button(content, "INSTALLER / RÉPARER", 593, 422, 218, 37); install.Click += (_,__) => { if (!busy) Installation(); };
        Text(content, "FORGE 1.20.1", 824, 432, 155, 10, muted);
        // `network` is kept so RefreshStatus can replace this text with the live server status.
        network = Text(content, "SERVEUR · " + settings.Server, 593, 490, 390, 11, gold, FontWeights.SemiBold);
    }
    void Footer() {
        Panel(scene, 236, 714, 1003, 68, "#F008162D", "#49638B", 14);
        var pack = Data.Read(Path.Combine(Data.Bundle, "pack.json"));
        // Shows the pack version and mod count read from the bundled pack.json when the window is
        // built.
        versionLabel = Text(scene, "PACK " + Data.Str(pack, "version") + "  /  " + Data.Arr(Data.Get(pack, "mods")).Length + " MODS", 256, 730, 350, 10, gold, FontWeights.SemiBold);
        // The first status line depends on whether client-ready.json exists under Data.Root; later
        // messages come through Report.
        status = Text(scene, File.Exists(Path.Combine(Data.Root, "client-ready.json")) ? "Prêt pour le voyage." : "Installez le pack pour préparer votre premier voyage.", 256, 751, 949, 12, muted); status.TextWrapping = TextWrapping.NoWrap; status.TextTrimming = TextTrimming.CharacterEllipsis;
        progress = new ProgressBar { Width = 220, Height = 4, Minimum = 0, Maximum = 100, Value = 0, Foreground = gold, Background = Brush("#223443"), BorderThickness = new Thickness(0) }; At(scene, progress, 997, 735);
    }
    void Installation() {
        Page(); SelectTab("install"); gate.Visibility = Visibility.Collapsed;
        Text(content, "PRÉPARER LE VOYAGE", 0, 39, 900, 33, ink, FontWeights.SemiBold);
        Text(content, "Une installation séparée, les mêmes mods pour tout le monde.", 0, 95, 900, 16, muted);
        var items = new[] { "01  MINECRAFT & FORGE", "02  STARGATE EXPEDITION", "03  VOS RESSOURCES" };
        var lines = new[] { "Java 17 et Forge 47.4.26, préparés automatiquement.", "146 mods : portes, fusées, Create, animaux et constructions.", "Fichiers vérifiés. Mondes et captures conservés pendant la réparation." };
        for (int i=0;i<3;i++) { Panel(content, 0, 150 + i*88, 976, 74, "#112540", "#49638B", 12); Text(content, items[i], 22, 166+i*88, 900, 12, gold, FontWeights.SemiBold); Text(content, lines[i], 22, 190+i*88, 900, 13, muted); }
        var install = Button(content, "INSTALLER / RÉPARER LE PACK  →", 0, 438, 420, 55, true); install.Click += async (_,__) => await Install();
        // Verification runs on the thread pool; a mismatch surfaces as an exception that Work
        // shows as a notice, so the success message appears only when VerifyMods returns.
        var verify = Button(content, "VÉRIFIER LES MODS", 438, 438, 253, 55); verify.Click += async (_,__) => { if (busy) return; await Work(async () => { await Task.Run(runtime.VerifyMods); Report("Les 146 mods correspondent au pack."); }); };
        Text(content, "Les anciens mods sont retirés automatiquement et sauvegardés. Profils CurseForge et Modrinth : Autres launchers.", 0, 515, 970, 12, muted);
    }
    void Options() {
        Page(); SelectTab("options"); gate.Visibility = Visibility.Collapsed;
        Text(content, "VOTRE TERMINAL", 0, 33, 900, 33, ink, FontWeights.SemiBold);
        Text(content, "Quelques réglages, puis la galaxie vous appartient.", 0, 87, 900, 15, muted);
        Text(content, "ADRESSE DU SERVEUR", 0, 152, 700, 11, gold, FontWeights.SemiBold);
        var server = new TextBox { Width = 620, Height = 38, Text = settings.Server, Background = Brush("#132330"), Foreground = ink, BorderBrush = Brush("#3F5868"), FontSize = 16, Padding = new Thickness(10, 7, 10, 7) }; At(content, server, 0, 180);
        Text(content, "Cette adresse sera utilisée lors du prochain lancement.", 0, 228, 970, 12, muted);
        Text(content, "MÉMOIRE DU JEU", 0, 286, 600, 11, gold, FontWeights.SemiBold);
        // List index = gigabytes − 4: entries 4 to 12 Go become indices 0 to 8, and a saved value
        // of 6 selects index 2.
        var memory = new ComboBox { Width = 145, Height = 35, FontSize = 15 }; for (int i=4;i<=12;i++) memory.Items.Add(i+" Go"); memory.SelectedIndex = settings.Memory - 4; At(content, memory, 0, 316);
        Text(content, "6 Go conseillés pour ce pack.", 166, 325, 600, 14, muted);
        var animate = new CheckBox { Content = "Animer l’horizon de la porte", IsChecked = settings.Animate, Foreground = ink, FontSize = 14 }; At(content, animate, 0, 386);
        // Saving applies the animation setting at once and requeries the server. If anything
        // throws, settings are reloaded from disk so memory matches the saved file.
        var save = Button(content, "ENREGISTRER", 0, 437, 260, 47, true); save.Click += async (_,__) => { if (busy) return; try { settings.Server = server.Text.Trim(); settings.Memory = memory.SelectedIndex + 4; settings.Animate = animate.IsChecked == true; settings.Save(); if (settings.Animate) animation.Start(); else animation.Stop(); Report("Réglages enregistrés."); await RefreshStatus(); } catch (Exception ex) { settings = Settings.Load(); Notice("Réglages", ex.Message); } };
        // Creates the game folder first so opening it always has a target.
        var folder = Button(content, "DOSSIER DU JEU", 280, 437, 205, 47); folder.Click += (_,__) => { Directory.CreateDirectory(Data.Game); Data.Open(Data.Game); };
        var log = Button(content, "JOURNAL", 505, 437, 150, 47); log.Click += (_,__) => { var path = Path.Combine(Data.Root, "game-launch.log"); if (File.Exists(path)) Data.Open(path); else Notice("Journal", "Aucun lancement de jeu n’a encore été enregistré."); };
        var account = Button(content, "COMPTE MICROSOFT", 675, 437, 185, 47); account.Click += (_,__) => { if (busy) return; Notice("Compte Microsoft", "La connexion et la déconnexion se font dans le launcher officiel Minecraft."); };
    }
    void Community() {
        Page(); SelectTab("community"); gate.Visibility = Visibility.Collapsed;
        Text(content, "LA COMMUNAUTÉ", 22, 40, 920, 33, ink, FontWeights.SemiBold);
        Text(content, "Retrouvez les joueurs et préparez votre prochaine exploration.", 22, 95, 920, 15, muted);
        Panel(content, 22, 146, 944, 142, "#112540", "#49638B", 14);
        Text(content, "DISCORD STARGATE EXPEDITION", 44, 169, 850, 16, ink, FontWeights.SemiBold);
        Text(content, "Discussions, constructions et entraide autour du serveur.", 44, 204, 850, 14, muted);
        var discord = Button(content, "OUVRIR DISCORD  ↗", 44, 241, 240, 36, true);
        discord.Click += (_,__) => Data.Open("https://discord.com/channels/123456789012345678");
        Panel(content, 22, 314, 944, 150, "#112540", "#49638B", 14);
        Text(content, "ADRESSE MINECRAFT", 44, 337, 850, 12, gold, FontWeights.SemiBold);
        Text(content, settings.Server, 44, 370, 850, 23, ink, FontWeights.SemiBold);
        var copy = Button(content, "COPIER L’ADRESSE", 44, 414, 240, 36);
        copy.Click += (_,__) => { Clipboard.SetText(settings.Server); Report("Adresse du serveur copiée."); };
    }
    /// <summary>
    /// Work and the engine callbacks report from background threads, so the status text is always
    /// set through the dispatcher.
    /// </summary>
    void Report(string text) { Dispatcher.BeginInvoke(new Action(() => status.Text = text)); }
    void Notice(string heading, string message) {
        // A modal dialog owned by the main window; ShowDialog blocks its caller until FERMER or
        // the window is closed.
        var window = new Window { Title = heading, Width = 540, Height = 270, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = Brush("#0C1721") };
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = heading, Foreground = gold, FontSize = 22, Margin = new Thickness(0, 0, 0, 18) });
        panel.Children.Add(new TextBlock { Text = message, Foreground = ink, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        var ok = new Button { Content = "FERMER", Width = 120, Height = 34, Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Right }; ok.Click += (_,__) => window.Close(); panel.Children.Add(ok);
        window.Content = panel; window.ShowDialog();
    }
    /// <summary>
    /// Runs one operation at a time: a second call while `busy` returns at once. Cancellation only
    /// updates the status line; any other exception is shown in both the status line and a notice.
    /// The finally block re-enables the UI and relights every chevron.
    /// </summary>
    async Task Work(Func<Task> operation) {
        if (busy) return;
        busy = true; progress.IsIndeterminate = true; connect.IsEnabled = false;
        try { await operation(); }
        catch (OperationCanceledException) { Report("Connexion annulée."); }
        catch (Exception ex) { Report(ex.Message); Notice("Stargate Expedition", ex.Message); }
        finally { busy = false; progress.IsIndeterminate = false; progress.Value = 0; connect.IsEnabled = true; foreach (Polygon p in chevrons) p.Fill = Brush("#FFAD5A"); }
    }
    /// <summary>
    /// The install runs on the thread pool with Report as its progress callback.
    /// </summary>
    async Task Install() { await Work(async () => { await Task.Run(() => runtime.InstallPack(Report)); Report("Installation terminée. La porte est prête."); }); }
    async Task Login() { await OpenOfficial(false); }
    /// <summary>
    /// Any launcher value other than "Minecraft officiel" is treated as an external launcher kind.
    /// </summary>
    async Task Play() { if (settings.Launcher == "Minecraft officiel") await OpenOfficial(true); else await PlayExternal(settings.Launcher); }
    /// <summary>
    /// With `verify`, a missing installed.json first triggers Install, and the method stops if the
    /// marker is still missing afterwards. The launcher path is found, or picked in a dialog,
    /// before Work starts, so a cancelled dialog never marks the window busy.
    /// </summary>
    async Task OpenOfficial(bool verify) {
        if (busy) return;
        if (verify && !File.Exists(Path.Combine(Data.Root, "installed.json"))) {
            await Install();
            if (!File.Exists(Path.Combine(Data.Root, "installed.json"))) return;
        }
        var launcher = OfficialLauncher.Find();
        if (string.IsNullOrEmpty(launcher)) {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choisir le launcher officiel Minecraft", Filter = "Launcher Minecraft (*.exe)|*.exe" };
            if (dialog.ShowDialog(this) != true) return;
            launcher = dialog.FileName;
        }
        await Work(async () => {
            settings.Save();
            OfficialLauncher.SavePath(launcher);
            if (verify) {
                Report("Vérification du pack…");
                // Any VerifyMods failure is taken as a sign that the pack changed. It triggers a
                // reinstall and a second verification, whose failure then ends the operation
                // through Work.
                bool changed=false; try { await Task.Run(()=>runtime.VerifyMods()); } catch { changed=true; }
                if (changed) { Report("Mise à jour du pack avant le voyage…"); await runtime.InstallPack(Report); await Task.Run(()=>runtime.VerifyMods()); }
                // After verification, the engine's Launch action is run in place of opening the
                // launcher directly.
                await OfficialLauncher.RunEngine("Launch",Report);
            }
            else OfficialLauncher.Open(launcher);
            Report("Dans le launcher officiel : choisissez Stargate Expedition, puis Jouer.");
        });
    }
    async Task RefreshStatus() {
        // Returns immediately in preview mode or while a query is in flight, so the 45-second
        // timer and the save button cannot stack queries.
        if (querying || preview) return; querying = true;
        try { var value = await ServerStatus.Query(settings.Server); if (network != null) network.Text = value; }
        finally { querying = false; }
    }

    public void SaveGatePreview(string path) {
        // UpdateLayout makes sure the gate has been measured before it is captured.
        UpdateLayout();
        var gateImage = new RenderTargetBitmap(530, 530, 96, 96, PixelFormats.Pbgra32);
        var canvas = new DrawingVisual();
        // Drawing the gate through a VisualBrush into a 530×530 rectangle captures it on its own,
        // independent of where it sits in the scene.
        using (var context = canvas.RenderOpen()) context.DrawRectangle(new VisualBrush(gate) { Stretch = Stretch.Fill }, null, new Rect(0, 0, 530, 530));
        gateImage.Render(canvas);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(gateImage));
        using (var stream = File.Create(path)) encoder.Save(stream);
    }
    public void SavePreview(string path) {
        // Renders the whole 1280×800 design canvas, not the scaled window, so the image size does
        // not depend on the screen.
        UpdateLayout(); var bitmap = new RenderTargetBitmap(1280, 800, 96, 96, PixelFormats.Pbgra32); bitmap.Render(scene);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (var stream = File.Create(path)) encoder.Save(stream);
    }
    [STAThread]
    public static void Main(string[] args) {
        // Sets TLS 1.2 for every outbound connection in the process before any network call is
        // made.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        try {
            // Test and preparation modes run without a window and return before the
            // single-instance mutex is taken.
            if (args.Length > 0 && args[0] == "--self-test") { SelfTest.Run(args.Length > 1 ? args[1] : null); return; }
            if (args.Length > 0 && args[0] == "--auto-profiles-self-test") { AutomaticProfileTests.Run(args[1]); return; }
            // `--prepare-test` redirects Data.Root to the given folder and runs preparation
            // synchronously, printing progress to the console.
            if (args.Length > 0 && args[0] == "--prepare-test") { Data.Root = args[1]; new GameRuntime().Prepare(Console.WriteLine).GetAwaiter().GetResult(); return; }
            bool preview = args.Length > 0 && (args[0].StartsWith("--preview") || args[0] == "--gate-preview");
            // Preview windows are independent from the real single-instance lock.
            bool owned;
            // Preview runs use a fresh GUID-based mutex name so they never collide with each other
            // or with a running launcher; normal runs share one fixed name.
            using (var instance = new System.Threading.Mutex(true, preview ? "Local\\StargateExpeditionPreview-" + Guid.NewGuid().ToString("N") : "Local\\StargateExpeditionLauncherV2", out owned)) {
            if (!owned) { MessageBox.Show("Le launcher est déjà ouvert.", "Stargate Expedition"); return; }
            var app = new System.Windows.Application();
            var window = new Expedition(preview);
            if (preview) {
                if (args[0] == "--preview-installation") window.Installation();
                if (args[0] == "--preview-options") window.Options();
                if (args[0] == "--preview-community") window.Community();
                if (args[0] == "--preview-profiles") window.Profiles();
                // Invoking an empty action at Render priority lets pending layout and rendering
                // finish before the capture.
                window.Show(); window.Dispatcher.Invoke(() => {}, DispatcherPriority.Render);
                // The second argument is the output PNG path.
                if (args[0] == "--gate-preview") window.SaveGatePreview(args[1]); else window.SavePreview(args[1]);
                window.Close();
                return;
            }
            app.Run(window);
            }
        } catch (Exception ex) { var text = ex.Message; File.WriteAllText(Path.Combine(Data.Bundle, "launcher-error.txt"), text); if (args.Length == 0) MessageBox.Show(text, "Stargate Expedition"); Environment.ExitCode = 1; }
    }
    void Profiles() {
        Page(); SelectTab("profiles"); gate.Visibility = Visibility.Collapsed;
        Text(content, "VOTRE PROFIL, VOTRE LAUNCHER", 0, 35, 970, 29, ink, FontWeights.SemiBold);
        Text(content, "Installation guidée et mises à jour automatiques. Vos mondes et réglages restent dans le même profil.", 0, 89, 960, 14, muted);
        // Each pass builds one card; the card tops are 137 for CurseForge and 137 + 157 = 294 for
        // Modrinth.
        foreach (var kind in new[]{"CurseForge","Modrinth"}) {
            int index = kind == "CurseForge" ? 0 : 1;
            double top = 137 + index * 157;
            Panel(content,0,top,976,137,"#112540","#49638B",12);
            Text(content,kind.ToUpperInvariant(),21,top+17,930,18,gold,FontWeights.SemiBold);
            Text(content,kind=="CurseForge"?"Premier import dans CurseForge ; profil retrouvé automatiquement pour les mises à jour.":"L’import s’ouvre directement dans Modrinth. Le profil est ensuite retrouvé automatiquement.",21,top+49,930,13,muted);
            // CRÉER and METTRE À JOUR both lead to the automatic find-or-import path; only CHOISIR
            // asks for a folder.
            var create=Button(content,"CRÉER LE PROFIL",21,top+82,262,36,true); create.Click+=async(_,__)=>await CreateAutomaticProfile(kind);
            var update=Button(content,"METTRE À JOUR LE PROFIL",297,top+82,335,36); update.Click+=async(_,__)=>await SyncProfile(kind,false);
            var choose=Button(content,"CHOISIR LE PROFIL",646,top+82,308,36); choose.Click+=async(_,__)=>await SyncProfile(kind,true);
        }
        Text(content,"Mods ajoutés, remplacés ou retirés selon le pack. Anciens fichiers sauvegardés dans le profil.",0,473,965,13,muted);
        Text(content,"Après réception d’une nouvelle version du launcher, cliquez sur Mettre à jour le profil.",0,502,965,12,muted);
    }
    /// <summary>
    /// Runs the bundled engine.ps1 with Windows PowerShell from the System folder, off the UI
    /// thread. It passes the action, Data.Root and an optional profile path, each quoted with
    /// WindowsQuote.
    /// </summary>
    async Task RunProfileEngine(string action,string path) {
        await Task.Run(()=>{
            string args="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+GameRuntime.WindowsQuote(Path.Combine(Data.Bundle,"engine.ps1"))+" -Action "+action+" -DataRoot "+GameRuntime.WindowsQuote(Data.Root);
            if(!string.IsNullOrEmpty(path)) args+=" -ProfilePath "+GameRuntime.WindowsQuote(path);
            var psi=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe"),args);
            psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardOutput=true;psi.RedirectStandardError=true;
            psi.StandardOutputEncoding=Encoding.UTF8;psi.StandardErrorEncoding=Encoding.UTF8;
            using(var p=new Process{StartInfo=psi}){
                string last="";
                // Every stdout line is shown as status, and the last one is kept as the error
                // message if the script fails.
                p.OutputDataReceived+=(s,e)=>{if(e.Data!=null){last=e.Data;Report(e.Data);}};
                // Lines written to stderr are replaced by a generic message in the status bar.
                p.ErrorDataReceived+=(s,e)=>{if(!string.IsNullOrEmpty(e.Data))Report("La synchronisation rencontre une erreur.");};
                // Both streams are read asynchronously before waiting, so a full pipe cannot stall
                // the script.
                p.Start();p.BeginOutputReadLine();p.BeginErrorReadLine();p.WaitForExit();
                // A non-zero exit becomes an exception carrying the script's last output line, or
                // a generic message when it printed nothing.
                if(p.ExitCode!=0)throw new Exception(string.IsNullOrEmpty(last)?"La mise à jour a été interrompue. Les anciens fichiers ont été conservés.":last);
            }
        });
    }

    /// <summary>
    /// Exports a profile through the engine, highlights the file in Explorer and shows manual
    /// import instructions; the extension is .mrpack for Modrinth and .zip otherwise.
    /// </summary>
    async Task LegacyExportProfile(string kind) {
        await Work(async () => {
            await RunProfileEngine("Export" + kind, null);
            var version = Data.Str(Data.Read(Path.Combine(Data.Bundle, "pack.json")), "version");
            var artifact = Path.Combine(Data.Root, "exports/Stargate-Expedition-" + version + "-" + kind.ToLowerInvariant() + (kind == "Modrinth" ? ".mrpack" : ".zip"));
            Process.Start(new ProcessStartInfo("explorer.exe", "/select," + GameRuntime.WindowsQuote(artifact)) { UseShellExecute = true });
            Notice("Créer le profil " + kind, kind == "CurseForge" ? "Dans CurseForge : Minecraft → Importer → choisissez le ZIP sélectionné. Une fois l’import terminé, revenez ici et choisissez le dossier du profil. Les futures mises à jour utiliseront ce même dossier." : "Dans Modrinth : créez une instance en important le fichier .mrpack sélectionné. Une fois l’import terminé, revenez ici et choisissez le dossier du profil. Les futures mises à jour utiliseront ce même dossier.");
        });
    }
    /// <summary>
    /// With `choose` false, this hands off to CreateAutomaticProfile. Otherwise it asks for a
    /// folder, starting at the remembered path or, for CurseForge, a default instances folder when
    /// it exists, and returns on cancel. It then syncs that folder and stores it for the kind.
    /// </summary>
    async Task SyncProfile(string kind,bool choose) {
        if(busy) return;
        if(!choose){await CreateAutomaticProfile(kind);return;}
        var config=ExternalState;
        var saved=File.Exists(config)?Data.Read(config):Data.Map(null);
        string key=kind.ToLowerInvariant(), path=Data.Str(saved,key);
        if(choose||string.IsNullOrEmpty(path)||!Directory.Exists(path)) {
            using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Choisir le dossier du profil Stargate Expedition dans "+kind,ShowNewFolderButton=false}) {
                if(!string.IsNullOrEmpty(path)&&Directory.Exists(path)) dialog.SelectedPath=path;
                else if(kind=="CurseForge"&&Directory.Exists(@"C:\Curseforge\minecraft\Instances")) dialog.SelectedPath=@"C:\Curseforge\minecraft\Instances";
                if(dialog.ShowDialog()!=System.Windows.Forms.DialogResult.OK) return;
                path=dialog.SelectedPath;
            }
        }
        await Work(async () => {
            await RunProfileEngine("Sync"+kind,path);
            // The folder is stored only after the sync succeeds, because an exception from
            // RunProfileEngine skips this line.
            saved[key]=path; Data.Write(config,saved);
            Report("Profil "+kind+" mis à jour. Vous pouvez jouer dans "+kind+".");
        });
    }
}
