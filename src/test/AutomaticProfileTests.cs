/*
 * Runs an end-to-end check inside a scratch root: it points Data.Root there, seeds a settings
 * database with a custom folder, creates a marked profile under it, and writes settings.json with
 * an extra field. It then verifies the custom folder is read back, that Load and Save keep the
 * launcher choice, memory and unknown field, and that the private FindExternal lookup on the
 * Expedition window returns the created profile. Each failed check throws, and a result file is
 * written only when all pass.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

// Self-test of settings handling and external profile detection.
// It never deletes a selected profile or a user instance path.
internal static class AutomaticProfileTests
{
    public static void Run(string root)
    {
        // Reassigning the shared root redirects every later settings read and write, and Game,
        // into the test folder.
        Data.Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Data.Root);

        var customDir = Path.Combine(Data.Root, "custom-modrinth");
        Directory.CreateDirectory(customDir);
        var modrinthSettings = Path.Combine(Data.Root, "modrinth-settings");
        Directory.CreateDirectory(modrinthSettings);
        // Points the database lookup at the scratch folder instead of the user's own
        // configuration.
        Environment.SetEnvironmentVariable("THESEUS_CONFIG_DIR", modrinthSettings);
        IntPtr db; ModrinthLocation.sqlite3_open_v2(ModrinthLocation.Utf8(Path.Combine(modrinthSettings, "app.db")), out db, 6, IntPtr.Zero);
        // Single quotes are doubled so a folder name containing one still forms a valid SQL string
        // literal.
        ModrinthLocation.sqlite3_exec(db, ModrinthLocation.Utf8("CREATE TABLE IF NOT EXISTS settings (custom_dir TEXT); DELETE FROM settings; INSERT INTO settings VALUES ('" + customDir.Replace("'", "''") + "')"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        ModrinthLocation.sqlite3_close(db);
        if (ModrinthLocation.ReadCustomDir(Path.Combine(modrinthSettings, "app.db")) != customDir)
            throw new Exception("Lecture du dossier Modrinth personnalisé incorrecte.");

        var moved = Path.GetFullPath(Path.Combine(customDir, "profiles/Stable Stargate Profile"));
        Directory.CreateDirectory(moved);
        // The marker file names the pack and versions so the profile can be recognised after being
        // moved into the custom folder.
        Data.Write(Path.Combine(moved, ".stargate-expedition.json"), new {
            packId = "stargate-expedition", minecraft = "1.20.1", forge = "47.4.26"});
        Data.Write(Path.Combine(Data.Root, "settings.json"), new {
            memoryGB = 7, serverAddress = "play.server.example",
            animate = false, selectedLauncher = "Modrinth",
            customField = "preserved"});

        var settings = Settings.Load();
        if (settings.Launcher != "Modrinth" || settings.Memory != 7)
            throw new Exception("Choix du launcher non chargé.");
        // Save reads the file written above, so customField should still be present afterwards.
        settings.Save();
        var updated = Data.Read(Path.Combine(Data.Root, "settings.json"));
        if (Data.Str(updated, "customField") != "preserved")
            throw new Exception("Réglage personnel perdu.");

        // UI construction catches binding/resource failures. No click and no
        // game start are simulated to avoid deleting a real selected profile.
        new System.Windows.Application();
        // An Application instance is created first because WPF windows need one for resources.
        var window = new Expedition(true);
        // FindExternal is non-public, so it is reached through reflection.
        var find = typeof(Expedition).GetMethod("FindExternal",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (Convert.ToString(find.Invoke(window, new object[]{"Modrinth"})) != moved)
            throw new Exception("Profil Modrinth déplacé non détecté.");
        window.Close();

        Data.Write(Path.Combine(Data.Root, "automatic-test-result.json"), new {
            settingsPreserved = true, launcherChoice = true,
            movedModrinthDetected = true, uiConstructed = true});
    }
}
