/*
 * Runs checks in order and throws at the first failure: required bundle files, a version in
 * pack.json with its CurseForge profile zip, a valid entry for each mod, and settings surviving a
 * save and reload. Only when all of them pass is a summary written to self-test-result.json.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

// Self-test of the bundle, the pack list and the settings, without opening the window.
internal static class SelfTest
{
    static void Need(string file)
    {
        if (!File.Exists(Path.Combine(Data.Bundle, file)))
            throw new Exception("Fichier du launcher manquant : " + file + ". Réinstalle le launcher.");
    }
    public static void Run(string root)
    {
        // A null root keeps the current Data.Root.
        if (root != null) Data.Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Data.Root);
        foreach (var file in new[] { "engine.ps1", "pack.json", "launcher-config.json", "background.jpg", "stargate.png" }) Need(file);
        var pack = Data.Read(Path.Combine(Data.Bundle, "pack.json"));
        var version = Data.Str(pack, "version");
        if (version == "") throw new Exception("Version du pack absente de pack.json.");
        Need("profiles/Stargate-Expedition-" + version + "-curseforge.zip");
        var mods = Data.Arr(Data.Get(pack, "mods"));
        foreach (object mod in mods)
            if (Data.Str(mod, "name") == "" || Data.Str(mod, "title") == "" || !Regex.IsMatch(Data.Str(mod, "sha256"), "^[0-9a-f]{64}$"))
                throw new Exception("Mod mal décrit dans pack.json : " + Data.Str(mod, "name"));

        var settings = Settings.Load();
        settings.Save();
        // Only Memory is compared after the reload.
        if (Settings.Load().Memory != settings.Memory)
            throw new Exception("Réglages non enregistrés.");

        Data.Write(Path.Combine(Data.Root, "self-test-result.json"), new {
            pack = version, mods = mods.Length, bundleComplete = true, settingsSaved = true});
    }
}
