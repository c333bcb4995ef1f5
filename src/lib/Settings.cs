/*
 * Holds the player's server address, memory, animation and launcher choice, loading them from
 * settings.json with defaults and limits and saving them back after validation. Save reads the
 * existing file first and overwrites only its own keys, so other fields already in settings.json
 * survive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;

// Player settings stored in settings.json.
internal sealed class Settings
{
    public string Server = "play.server.example";
    public int Memory = 6;
    public bool Animate = true;
    public string Launcher = "Minecraft officiel";

    public static Settings Load()
    {
        var settings = new Settings();
        string path = Path.Combine(Data.Root, "settings.json");
        if (!File.Exists(path)) return settings;
        var saved = Data.Read(path);
        settings.Server = Data.Str(saved, "serverAddress");
        if (string.IsNullOrWhiteSpace(settings.Server))
            settings.Server = "play.server.example";
        object memory = Data.Get(saved, "memoryGB");
        // Stored values outside 4–12 are clamped, so 16 loads as 12 and 2 as 4.
        if (memory != null) settings.Memory = Math.Max(4, Math.Min(12,
            Convert.ToInt32(memory)));
        object animate = Data.Get(saved, "animate");
        if (animate != null) settings.Animate = Convert.ToBoolean(animate);
        string launcher = Data.Str(saved, "selectedLauncher");
        // Any other stored value keeps the default launcher name.
        if (launcher == "CurseForge" || launcher == "Modrinth")
            settings.Launcher = launcher;
        return settings;
    }
    public void Save()
    {
        if (Memory < 4 || Memory > 12)
            throw new Exception("Choisis entre 4 et 12 Go de mémoire.");
        // A blank address skips this pattern check; "mc.example.org:25565" passes.
        if (!string.IsNullOrWhiteSpace(Server) && !Regex.IsMatch(Server,
            @"^[a-zA-Z0-9][a-zA-Z0-9.\-]*(?::[0-9]{1,5})?$"))
            throw new Exception("Entre une IP ou un domaine, sans https://.");
        string[] host = Server.Split(':');
        int port;
        // The pattern allows up to five port digits, so "host:99999" passes it but is rejected
        // here.
        if (host.Length == 2 && (!int.TryParse(host[1], out port) ||
            port < 1 || port > 65535))
            throw new Exception("Port invalide.");
        string path = Path.Combine(Data.Root, "settings.json");
        // Reading before writing keeps keys this class does not manage.
        var data = File.Exists(path) ? Data.Read(path) : Data.Map(null);
        data["serverAddress"] = Server.Trim();
        data["memoryGB"] = Memory;
        data["animate"] = Animate;
        data["launcherPath"] = OfficialLauncher.Find();
        data["selectedLauncher"] = Launcher;
        Data.Write(path, data);
    }
}
