/*
 * Tests for playing through the official launcher and for the settings that OfficialLauncher and
 * Settings read and write in settings.json. The launch test builds a full data root and redirects
 * APPDATA to a folder under it, so the launcher's .minecraft is written there. It then checks the
 * profile and version files left in that folder and waits for the launcher stub to leave its
 * record file. The settings tests check range clamping on load and validation on save. They also
 * check that keys the code does not know survive a save.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Play through the official Minecraft Launcher, find and save it; the settings it shares.
public class OfficialLauncherTests
{
    [Fact]
    public async Task LaunchCopiesTheGameAddsTheProfileAndStartsTheLauncher()
    {
        var root = TestFiles.NewRoot(); TestFiles.Game(); TestFiles.Pack();
        Data.Write(Path.Combine(root, "installed.json"), new { pack = "0.6.2" });
        // memoryGB 8 must come back as -Xmx8G in the profile's javaArgs.
        Data.Write(Path.Combine(root, "settings.json"), new { memoryGB = 8, launcherPath = Path.Combine(TestFiles.Stubs, "official-launcher") });
        var roaming = Path.Combine(root, "roaming");
        // A profile already in the file must be kept next to the one that is added.
        Data.Write(Path.Combine(roaming, ".minecraft", "launcher_profiles.json"), new { profiles = new { vanilla = new { name = "Vanilla", type = "latest-release" } } });
        var record = Path.Combine(root, "launcher-started");
        // Both variables are set for the whole test process. APPDATA moves .minecraft under the
        // temporary root, and the record path is where the test later looks for proof that the
        // launcher started.
        Environment.SetEnvironmentVariable("APPDATA", roaming);
        Environment.SetEnvironmentVariable("OFFICIAL_LAUNCHER_RECORD", record);

        await OfficialLauncher.RunEngine("Launch", _ => { });

        var profiles = Data.Get(Data.Read(Path.Combine(roaming, ".minecraft", "launcher_profiles.json")), "profiles");
        var ours = Data.Get(profiles, "stargate-expedition");
        Assert.Equal("Stargate Expedition", Data.Str(ours, "name"));
        Assert.Equal(GameRuntime.Version, Data.Str(ours, "lastVersionId"));
        Assert.Equal(Data.Game, Data.Str(ours, "gameDir"));
        // The javaDir is the stubs/java path that TestFiles.Game writes to java.json.
        Assert.Equal(Path.Combine(TestFiles.Stubs, "java"), Data.Str(ours, "javaDir"));
        Assert.Contains("-Xmx8G", Data.Str(ours, "javaArgs"));
        Assert.Equal("Vanilla", Data.Str(Data.Get(profiles, "vanilla"), "name"));
        Assert.True(File.Exists(Path.Combine(roaming, ".minecraft", "versions", GameRuntime.Version, GameRuntime.Version + ".json")));
        // The launcher is started without being waited for, so the test polls for the record file
        // up to 50 times at 100 ms, which is about 5 seconds.
        for (int i = 0; i < 50 && !File.Exists(record); i++) Thread.Sleep(100);
        Assert.True(File.Exists(record));
    }

    [Fact]
    public async Task LaunchWithoutJavaStopsWithTheEngineMessage()
    {
        // Game is not called, so there is no java.json, and Launch has to stop before writing any
        // profile.
        var root = TestFiles.NewRoot(); TestFiles.Pack();
        Data.Write(Path.Combine(root, "installed.json"), new { pack = "0.6.2" });

        var error = await Assert.ThrowsAnyAsync<Exception>(() => OfficialLauncher.RunEngine("Launch", _ => { }));

        Assert.Equal("Java 17 est introuvable. Relance Installer / réparer.", error.Message);
    }

    [Fact]
    public void FindGivesTheSavedLauncherAndSavePathKeepsTheOtherSettings()
    {
        var root = TestFiles.NewRoot();
        // With no settings.json, Find returns an empty string rather than throwing.
        Assert.Equal("", OfficialLauncher.Find());
        Data.Write(Path.Combine(root, "settings.json"), new { memoryGB = 9, customField = "kept" });
        var launcher = Path.Combine(TestFiles.Stubs, "official-launcher");

        OfficialLauncher.SavePath(launcher);

        Assert.Equal(launcher, OfficialLauncher.Find());
        var saved = Data.Read(Path.Combine(root, "settings.json"));
        Assert.Equal("kept", Data.Str(saved, "customField"));
        // The memoryGB value of 9 that was written before comes back unchanged, read as the string
        // "9".
        Assert.Equal("9", Data.Str(saved, "memoryGB"));
        // A saved path that points to no existing file makes Find return "" again.
        OfficialLauncher.SavePath(Path.Combine(root, "removed.exe"));
        Assert.Equal("", OfficialLauncher.Find());
    }

    [Fact]
    public void SettingsLoadClampsMemoryAndKeepsDefaultsForAbsentKeys()
    {
        var root = TestFiles.NewRoot();
        Data.Write(Path.Combine(root, "settings.json"), new { memoryGB = 32, selectedLauncher = "Autre" });

        var settings = Settings.Load();

        Assert.Equal(12, settings.Memory);
        Assert.Equal("play.server.example", settings.Server);
        Assert.True(settings.Animate);
        // An unknown launcher name such as "Autre" falls back to "Minecraft officiel".
        Assert.Equal("Minecraft officiel", settings.Launcher);
        Data.Write(Path.Combine(root, "settings.json"), new { memoryGB = 1 });
        Assert.Equal(4, Settings.Load().Memory);
    }

    [Fact]
    public void SettingsSaveRefusesBadValuesAndKeepsUnknownKeys()
    {
        var root = TestFiles.NewRoot();
        Data.Write(Path.Combine(root, "settings.json"), new { customField = "kept" });
        Assert.Equal("Entre une IP ou un domaine, sans https://.", Assert.ThrowsAny<Exception>(() => new Settings { Server = "https://play.server.example" }.Save()).Message);
        // 65536 is one past the highest TCP port, 65535, so it is refused.
        Assert.Equal("Port invalide.", Assert.ThrowsAny<Exception>(() => new Settings { Server = "play.server.example:65536" }.Save()).Message);
        Assert.Equal("Choisis entre 4 et 12 Go de mémoire.", Assert.ThrowsAny<Exception>(() => new Settings { Memory = 13 }.Save()).Message);

        new Settings { Server = "gate.example:25570", Memory = 10, Launcher = "Modrinth" }.Save();

        var saved = Data.Read(Path.Combine(root, "settings.json"));
        Assert.Equal("kept", Data.Str(saved, "customField"));
        // The server is stored under the key serverAddress, not Server.
        Assert.Equal("gate.example:25570", Data.Str(saved, "serverAddress"));
        Assert.Equal("Modrinth", Settings.Load().Launcher);
    }
}
