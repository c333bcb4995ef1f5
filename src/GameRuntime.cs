/*
 * Prepares and launches a Forge-modded Minecraft 1.20.1 client on Windows. InstallPack runs a
 * bundled PowerShell script, then Prepare loads the vanilla and Forge version JSON into the shared
 * vanilla and forge fields, fetches libraries and hashed assets concurrently and unpacks native
 * DLLs, and only then writes a ready marker. VerifyMods compares the mods folder with pack.json.
 * Start builds the command line through Arguments, which reloads both version files, splits it at
 * the Forge main class into a JVM argument file plus trailing game arguments, and runs Java with
 * its output logged.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using StargateExpedition;

sealed class GameRuntime {
    public const string Version = "1.20.1-forge-47.4.26";
    readonly Downloader dl = new Downloader();
    /// <summary>
    /// Parsed vanilla version JSON; stays null until LoadVersions runs, and Libraries uses that
    /// null to load lazily.
    /// </summary>
    Dictionary<string, object> vanilla;
    /// <summary>
    /// Parsed Forge version JSON, the source of mainClass and of the libraries and arguments
    /// layered over vanilla.
    /// </summary>
    Dictionary<string, object> forge;

    /// <summary>
    /// Backslashes are escaped before quotes so the escapes added for quotes are not doubled; Start
    /// writes this form into the JVM argument file. Example: a"b becomes "a\"b".
    /// </summary>
    public static string Quote(string s) {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Follows the Windows command-line parsing rules: backslashes are literal unless they precede
    /// a quote, so a run before a quote becomes twice as long plus one, and a trailing run is
    /// doubled so the closing quote stays a delimiter.
    /// </summary>
    public static string WindowsQuote(string s) {
        // Non-empty text without whitespace or quotes passes unchanged; an empty string still
        // becomes "" so it survives as its own argument.
        if (s.Length > 0 && !s.Any(c => Char.IsWhiteSpace(c) || c == '"')) { return s; }
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s) {
            if (c == '\\') { slashes++; }
            else if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append(c); slashes = 0; }
            else { sb.Append('\\', slashes); slashes = 0; sb.Append(c); }
        }
        // Example: C:\a b\ gives "C:\a b\\", and x\"y gives "x\\\"y".
        sb.Append('\\', slashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    public async Task InstallPack(Action<string> report) {
        string engine = Path.Combine(Data.Bundle, "engine.ps1");
        var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + WindowsQuote(engine) + " -Action Install -DataRoot " + WindowsQuote(Data.Root)) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = Data.Bundle
        };
        // Runs on the thread pool because WaitForExit blocks.
        await Task.Run(() => {
            using (var p = new Process { StartInfo = psi }) {
            // Keeps the script's last output line so a failure can report it as the exception
            // message.
            string last = "";
            p.OutputDataReceived += (s, e) => { if (e.Data != null) { last = e.Data; report(e.Data); } };
            // Error-stream text is not forwarded; each non-empty line only triggers a generic
            // notice.
            p.ErrorDataReceived += (s, e) => { if (!String.IsNullOrEmpty(e.Data)) { report("L’installation rencontre une erreur."); } };
            // Asynchronous reads start after Start and before WaitForExit so both redirected pipes
            // keep draining.
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit();
            if (p.ExitCode != 0) { throw new Exception(String.IsNullOrEmpty(last) ? "Installation du pack interrompue." : last); }
            }
        });
        // Runs only after the script exits with code zero, since a non-zero code throws first.
        await Prepare(report);
        // Written last, so the marker exists only when the script and Prepare both succeeded; it
        // records this runtime version and the pack's own version.
        Data.Write(Path.Combine(Data.Root, "client-ready.json"), new { version = Version, pack = Data.Str(Data.Read(Path.Combine(Data.Bundle, "pack.json")), "version") });
    }

    /// <summary>
    /// An absent os block passes; otherwise a given name must be windows, a given arch must be
    /// amd64 or x86_64, and a given version is a regex tested against the running OS version, e.g.
    /// 10.0.19045.0.
    /// </summary>
    public static bool Rule(object rule) {
        var os = Data.Get(rule, "os");
        if (os != null) {
            string name = Data.Str(os, "name");
            string arch = Data.Str(os, "arch");
            if (name != "" && name != "windows") { return false; }
            if (arch != "" && arch != "amd64" && arch != "x86_64") { return false; }
            string v = Data.Str(os, "version");
            if (v != "" && !Regex.IsMatch(Environment.OSVersion.Version.ToString(), v)) { return false; }
        }
        return true;
    }

    public static bool Allowed(object item, Dictionary<string, bool> features = null) {
        var rules = Data.Get(item, "rules");
        if (rules == null) { return true; }
        // Once rules exist, an item is denied unless some matching rule says allow.
        bool ok = false;
        foreach (object rule in Data.Arr(rules)) {
            if (!Rule(rule)) { continue; }
            bool match = true;
            foreach (var feature in Data.Map(Data.Get(rule, "features"))) {
                // A feature missing from the dictionary, or a null dictionary, counts as false.
                bool requested = features != null && features.ContainsKey(feature.Key) && features[feature.Key];
                if (Convert.ToBoolean(feature.Value) != requested) { match = false; }
            }
            // Every matching rule overwrites ok, so the last matching rule wins; a disallow after
            // an allow excludes the item.
            if (match) { ok = Data.Str(rule, "action") == "allow"; }
        }
        return ok;
    }

    /// <summary>
    /// Replaces both fields on every call, so Prepare and Arguments always see the files currently
    /// on disk.
    /// </summary>
    void LoadVersions() {
        vanilla = Data.Read(Path.Combine(Data.Game, "versions/1.20.1/1.20.1.json"));
        forge = Data.Read(Path.Combine(Data.Game, "versions/" + Version + "/" + Version + ".json"));
    }

    public object[] Libraries() {
        if (vanilla == null) { LoadVersions(); }
        var dict = new Dictionary<string, object>();
        // Vanilla entries come first, so Forge entries with the same key replace them.
        foreach (object lib in Data.Arr(Data.Get(vanilla, "libraries")).Concat(Data.Arr(Data.Get(forge, "libraries")))) {
            string[] parts = Data.Str(lib, "name").Split(':');
            // The key drops the version but keeps a classifier:
            // org.lwjgl:lwjgl:3.3.1:natives-windows keys as org.lwjgl:lwjgl:natives-windows, so a
            // newer Forge copy replaces the vanilla one.
            string key = parts.Length >= 2 ? parts[0] + ":" + parts[1] + (parts.Length > 3 ? ":" + parts[3] : "") : Data.Str(lib, "name");
            dict[key] = lib;
        }
        // Keeps entries allowed with no features and drops ARM64 and 32-bit x86 native variants.
        return dict.Values.Where(x => Allowed(x, null) && !Data.Str(x, "name").EndsWith(":natives-windows-arm64") && !Data.Str(x, "name").EndsWith(":natives-windows-x86")).ToArray();
    }

    public async Task Prepare(Action<string> report) {
        LoadVersions();
        report("Préparation des bibliothèques du jeu…");
        var tasks = new List<Task>();
        string gameLibDir = Path.Combine(Data.Game, "libraries");
        string bootstrapGameDir = @"C:\Curseforge\minecraft\Install";
        // Falls back to a folder under the user profile when the fixed drive path does not exist;
        // either path is passed to Fetch only as its fifth argument.
        if (!Directory.Exists(bootstrapGameDir)) { bootstrapGameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "curseforge/minecraft/Install"); }
        foreach (object lib in Libraries()) {
            object artifact = Data.Get(Data.Get(lib, "downloads"), "artifact");
            // Every retained library needs an artifact entry, because its path decides where the
            // jar lives.
            if (artifact == null) { throw new Exception("Bibliothèque sans source : " + Data.Str(lib, "name")); }
            string path = Data.Str(artifact, "path");
            string sha = Data.Str(artifact, "sha1");
            string url = Data.Str(artifact, "url");
            string target = Data.SafePath(gameLibDir, path);
            // Entries with both a hash and a URL are fetched concurrently; any other entry must
            // already exist on disk or preparation stops.
            if (sha != "" && url != "") {
                tasks.Add(dl.Fetch(url, target, sha, "SHA1", Data.SafePath(Path.Combine(bootstrapGameDir, "libraries"), path)));
            } else if (!File.Exists(target)) {
                throw new Exception("Bibliothèque Forge absente. Relance Installer / réparer.");
            }
        }
        // Libraries finish before assets begin, so a library failure surfaces before any asset
        // work.
        await Task.WhenAll(tasks);
        report("Préparation des ressources Minecraft…");
        object asset = Data.Get(vanilla, "assetIndex");
        string indexPath = Data.SafePath(Path.Combine(Data.Game, "assets/indexes"), Data.Str(asset, "id") + ".json");
        // The index is awaited first because the object list is read from the downloaded file.
        await dl.Fetch(Data.Str(asset, "url"), indexPath, Data.Str(asset, "sha1"), "SHA1", Path.Combine(bootstrapGameDir, "assets/indexes", Data.Str(asset, "id") + ".json"));
        var objects = Data.Map(Data.Get(Data.Read(indexPath), "objects"));
        // done is shared by all asset tasks and only changed through Interlocked.
        int total = objects.Count, done = 0;
        tasks.Clear();
        foreach (var entry in objects) {
            string hash = Data.Str(entry.Value, "hash");
            // A SHA-1 digest is 40 hex characters; the check also keeps the two-character prefix
            // below in range.
            if (hash.Length != 40) { throw new Exception("Index de ressources invalide."); }
            // Objects are sharded by the first two hash characters, e.g. ab12… is stored at
            // ab/ab12….
            string relative = hash.Substring(0, 2) + "/" + hash;
            string destination = Data.SafePath(Path.Combine(Data.Game, "assets/objects"), relative);
            string bootstrapAsset = Data.SafePath(Path.Combine(bootstrapGameDir, "assets/objects"), relative);
            // Interlocked.Increment keeps the count exact while downloads finish concurrently.
            tasks.Add(InstallAsset(hash, destination, bootstrapAsset, total, () => Interlocked.Increment(ref done), report));
        }
        await Task.WhenAll(tasks);
        object logging = Data.Get(Data.Get(vanilla, "logging"), "client");
        object logFile = logging != null ? Data.Get(logging, "file") : null;
        if (logFile != null) {
            await dl.Fetch(Data.Str(logFile, "url"), Data.SafePath(Path.Combine(Data.Game, "assets/log_configs"), Data.Str(logFile, "id")), Data.Str(logFile, "sha1"), "SHA1", null);
        }
        // Runs after the downloads because it opens the library jars on disk.
        ExtractNatives();
        report("Les ressources du jeu sont prêtes.");
    }

    async Task InstallAsset(string hash, string path, string local, int total, Func<int> advance, Action<string> report) {
        await dl.Fetch("https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash, path, hash, "SHA1", local);
        int value = advance();
        // With 3500 objects this reports at 100, 200, … and at 3500, counted in completion order.
        if (value % 100 == 0 || value == total) { report("Ressources : " + value + " / " + total); }
    }

    void ExtractNatives() {
        string nativesDir = Path.Combine(Data.Game, "natives");
        Directory.CreateDirectory(nativesDir);
        foreach (object lib in Libraries()) {
            // Only libraries whose name ends in :natives-windows are unpacked.
            if (!Data.Str(lib, "name").EndsWith(":natives-windows")) { continue; }
            string archive = Data.SafePath(Path.Combine(Data.Game, "libraries"), Data.Str(Data.Get(Data.Get(lib, "downloads"), "artifact"), "path"));
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Only DLL entries are extracted, and SafePath keeps each one inside the
                    // natives folder.
                    if (!entry.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) { continue; }
                    string target = Data.SafePath(nativesDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Existing files are overwritten, so running Prepare again refreshes the
                    // natives.
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }

    public void VerifyMods() {
        var pack = Data.Read(Path.Combine(Data.Bundle, "pack.json"));
        // File names compare case-insensitively, matching Windows file names.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object mod in Data.Arr(Data.Get(pack, "mods"))) {
            string name = Data.Str(mod, "name");
            expected.Add(name);
            string path = Data.SafePath(Path.Combine(Data.Game, "mods"), name);
            // The file's SHA-256 must equal the pack's value as text.
            if (!File.Exists(path) || Data.Hash(path, "SHA256") != Data.Str(mod, "sha256")) {
                throw new Exception("Le mod " + Data.Str(mod, "title") + " doit être réparé. Ouvre Installation.");
            }
        }
        // Only top-level .jar files are checked; any jar not listed in pack.json blocks launch.
        foreach (string jar in Directory.GetFiles(Path.Combine(Data.Game, "mods"), "*.jar")) {
            if (!expected.Contains(Path.GetFileName(jar))) {
                throw new Exception("Un mod supplémentaire est présent : " + Path.GetFileName(jar) + ". Déplace-le avant de jouer.");
            }
        }
    }

    string Replace(string s, Dictionary<string, string> vars) {
        foreach (var pair in vars) { s = s.Replace("${" + pair.Key + "}", pair.Value); }
        // Any ${...} left after substitution means an unknown placeholder, so launch stops instead
        // of passing it to the game.
        if (s.Contains("${")) { throw new Exception("Argument du jeu inconnu : " + s); }
        return s;
    }

    void Append(List<string> args, object list, Dictionary<string, string> vars, Dictionary<string, bool> features) {
        foreach (object item in Data.Arr(list)) {
            // Plain strings are always added; object entries must pass their rules first.
            if (item is string) {
                args.Add(Replace((string)item, vars));
            } else if (Allowed(item, features)) {
                object v = Data.Get(item, "value");
                if (v is string) {
                    args.Add(Replace((string)v, vars));
                } else {
                    // An array value adds one argument per element.
                    foreach (object x in Data.Arr(v)) { args.Add(Replace(Convert.ToString(x), vars)); }
                }
            }
        }
    }

    public List<string> Arguments(Account session, Settings settings, string clientId) {
        LoadVersions();
        // Quick-play multiplayer is enabled only when a server is set, which pulls in the
        // rule-gated quickPlayMultiplayer arguments.
        var features = new Dictionary<string, bool> { { "is_quick_play_multiplayer", !String.IsNullOrEmpty(settings.Server) }, { "has_quick_plays_support", false } };
        // The classpath lists every retained library jar, then the vanilla client jar last,
        // separated by semicolons.
        string libs = String.Join(";", Libraries().Select(l => Data.SafePath(Path.Combine(Data.Game, "libraries"), Data.Str(Data.Get(Data.Get(l, "downloads"), "artifact"), "path"))).Concat(new[] { Path.Combine(Data.Game, "versions/1.20.1/1.20.1.jar") }));
        var vars = new Dictionary<string, string> {
            { "auth_player_name", session.Name }, { "auth_uuid", session.Uuid }, { "auth_access_token", session.MinecraftToken }, { "clientid", clientId }, { "auth_xuid", session.Xuid ?? "" }, { "user_type", "msa" },
            { "version_name", Version }, { "version_type", "Stargate Expedition" }, { "game_directory", Data.Game }, { "assets_root", Path.Combine(Data.Game, "assets") },
            { "assets_index_name", Data.Str(Data.Get(vanilla, "assetIndex"), "id") }, { "natives_directory", Path.Combine(Data.Game, "natives") },
            { "launcher_name", "StargateExpedition" }, { "launcher_version", "0.2.0" }, { "classpath", libs }, { "classpath_separator", ";" },
            { "library_directory", Path.Combine(Data.Game, "libraries") }, { "quickPlayMultiplayer", settings.Server }
        };
        // Example: a Memory of 6 gives -Xmx6G, with a fixed 1 GB initial heap.
        var args = new List<string> { "-Xms1G", "-Xmx" + settings.Memory + "G", "-XX:+UseG1GC" };
        Append(args, Data.Get(Data.Get(vanilla, "arguments"), "jvm"), vars, features);
        Append(args, Data.Get(Data.Get(forge, "arguments"), "jvm"), vars, features);
        object logging = Data.Get(Data.Get(vanilla, "logging"), "client");
        if (logging != null) {
            // The logging argument's ${path} is filled separately because it is not in vars.
            var file = Data.SafePath(Path.Combine(Data.Game, "assets/log_configs"), Data.Str(Data.Get(logging, "file"), "id"));
            args.Add(Data.Str(logging, "argument").Replace("${path}", file));
        }
        // mainClass separates JVM arguments from game arguments; Start splits the list at this
        // entry.
        args.Add(Data.Str(forge, "mainClass"));
        Append(args, Data.Get(Data.Get(vanilla, "arguments"), "game"), vars, features);
        Append(args, Data.Get(Data.Get(forge, "arguments"), "game"), vars, features);
        return args;
    }

    public Process Start(Account session, Settings settings, string clientId, Action<string> report) {
        // The token and UUID must both be present before any file is written.
        if (String.IsNullOrEmpty(session.MinecraftToken) || String.IsNullOrEmpty(session.Uuid)) { throw new Exception("Connecte ton compte Microsoft avant de jouer."); }
        var args = Arguments(session, settings, clientId);
        string main = Data.Str(forge, "mainClass");
        // jvmEnd counts the main class too, so it goes into the argument file with the JVM
        // options.
        int jvmEnd = args.IndexOf(main) + 1;
        string launchFile = Path.Combine(Data.Root, "launch-jvm.args");
        // The JVM part goes into an argument file, one Java-quoted entry per line, in UTF-8
        // without a byte-order mark; the game arguments stay on the command line.
        File.WriteAllText(launchFile, String.Join(Environment.NewLine, args.Take(jvmEnd).Select(Quote)), new UTF8Encoding(false));
        string java = Data.Str(Data.Read(Path.Combine(Data.Root, "java.json")), "path");
        string arguments = WindowsQuote("@" + launchFile) + " " + String.Join(" ", args.Skip(jvmEnd).Select(WindowsQuote));
        var psi = new ProcessStartInfo(java, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Data.Game };
        string logPath = Path.Combine(Data.Root, "game-launch.log");
        StreamWriter writer = new StreamWriter(logPath, false, new UTF8Encoding(false)) { AutoFlush = true };
        object logLock = new object();
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        DataReceivedEventHandler writeOutput = (s, e) => {
            if (e.Data == null) { return; }
            // The access token is masked before each output line reaches the log.
            string masked = e.Data.Replace(session.MinecraftToken, "[MASQUÉ]");
            // Output and error events can arrive on different threads, so writes share one lock.
            lock (logLock) { writer.WriteLine(masked); }
        };
        p.OutputDataReceived += writeOutput;
        p.ErrorDataReceived += writeOutput;
        try {
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        } catch {
            writer.Dispose();
            throw;
        }
        // A background task waits for exit, closes the log under the same lock, deletes the
        // argument file and reports the exit code.
        Task.Run(() => { p.WaitForExit(); lock (logLock) { writer.Dispose(); } try { File.Delete(launchFile); } catch { } report(p.ExitCode == 0 ? "Le jeu est fermé." : "Le jeu s’est arrêté (code " + p.ExitCode + "). Le journal est disponible dans Réglages."); });
        // The process is returned while still running; its exit is handled by the background task.
        return p;
    }
}
