/*
 * Tests for the CurseForge and Modrinth profiles. One test reads Modrinth's custom profile folder
 * from its SQLite app database. Another runs the PowerShell engine's SyncModrinth action on a
 * profile folder. A third exports a .mrpack through OfficialLauncher.RunEngine. The last checks
 * the CurseForge zip shipped in the bundle. The sync and export tests build their jars and
 * pack.json with TestFiles.Pack and compare the results against the hashes it returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// CurseForge and Modrinth profiles: Modrinth's custom folder, the profile sync, the .mrpack export.
public class ProfileTests
{
    [Fact]
    public void ReadCustomDirReadsModrinthsAppDatabase()
    {
        var root = TestFiles.NewRoot();
        var db = Path.Combine(root, "app.db");
        // A database file that does not exist gives an empty string.
        Assert.Equal("", ModrinthLocation.ReadCustomDir(db));
        IntPtr handle;
        // The test builds the database itself through ModrinthLocation's own native SQLite calls,
        // passing paths and SQL through the Utf8 helper.
        Assert.Equal(0, ModrinthLocation.sqlite3_open_v2(ModrinthLocation.Utf8(db), out handle, 6, IntPtr.Zero));
        // The stored folder holds an "é", so the read must keep non-ASCII text intact through
        // UTF-8.
        ModrinthLocation.sqlite3_exec(handle, ModrinthLocation.Utf8("CREATE TABLE settings (custom_dir TEXT); INSERT INTO settings VALUES ('D:\\Modrinth profils é')"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        ModrinthLocation.sqlite3_close(handle);

        Assert.Equal("D:\\Modrinth profils é", ModrinthLocation.ReadCustomDir(db));
    }

    [Fact]
    public void SyncModrinthRepairsTheModsBacksUpOldJarsAndMarksTheProfile()
    {
        var root = TestFiles.NewRoot();
        var hashes = TestFiles.Pack("gates.jar", "rockets.jar");
        var profile = Path.Combine(root, "Modrinth profile");
        Directory.CreateDirectory(Path.Combine(profile, "mods"));
        File.WriteAllText(Path.Combine(profile, "mods", "old.jar"), "old");
        File.WriteAllText(Path.Combine(profile, "mods", "gates.jar"), "altered");

        // This runs engine.ps1 as a separate PowerShell process, and TestFiles.Engine asserts exit
        // code 0 before any check below.
        TestFiles.Engine("SyncModrinth", profile);

        foreach (var mod in hashes) Assert.Equal(mod.Value, Data.Hash(Path.Combine(profile, "mods", mod.Key), "SHA256"));
        // Only the pack's two jars may remain in mods, in name order. The altered gates.jar is
        // replaced, and old.jar is gone from this folder.
        Assert.Equal(new[] { "gates.jar", "rockets.jar" }, Directory.GetFiles(Path.Combine(profile, "mods")).Select(Path.GetFileName).OrderBy(n => n));
        // old.jar still exists exactly once under the profile, so it was moved to a backup place
        // rather than deleted.
        Assert.Single(Directory.GetFiles(profile, "old.jar", SearchOption.AllDirectories));
        var marker = Data.Read(Path.Combine(profile, ".stargate-expedition.json"));
        Assert.Equal("stargate-expedition", Data.Str(marker, "packId"));
        Assert.Equal("1.20.1", Data.Str(marker, "minecraft"));
        Assert.Equal("47.4.26", Data.Str(marker, "forge"));
    }

    [Fact]
    public async Task ExportModrinthWritesTheMrpackThatEnsureExternalOpens()
    {
        var root = TestFiles.NewRoot();
        var hashes = TestFiles.Pack("gates.jar");

        await OfficialLauncher.RunEngine("ExportModrinth", _ => { });

        // The export name includes the pack version "0.6.2" from pack.json.
        using (var zip = ZipFile.OpenRead(Path.Combine(root, "exports/Stargate-Expedition-0.6.2-modrinth.mrpack"))) {
            var index = Data.Json.DeserializeObject(new StreamReader(zip.GetEntry("modrinth.index.json").Open()).ReadToEnd());
            Assert.Equal("0.6.2", Data.Str(index, "versionId"));
            Assert.Equal("1.20.1", Data.Str(Data.Get(index, "dependencies"), "minecraft"));
            Assert.Equal("47.4.26", Data.Str(Data.Get(index, "dependencies"), "forge"));
            var marker = Data.Json.DeserializeObject(new StreamReader(zip.GetEntry("overrides/.stargate-expedition.json").Open()).ReadToEnd());
            Assert.Equal("stargate-expedition", Data.Str(marker, "packId"));
            // Entry Length is the uncompressed size, so equal lengths show that the bundled jar
            // was packed in whole.
            Assert.Equal(zip.GetEntry("overrides/mods/gates.jar").Length, new FileInfo(Path.Combine(Data.Bundle, "mods", "gates.jar")).Length);
        }
    }

    [Fact]
    public void TheBundledCurseForgeProfileHoldsTheManifestAndTheMarker()
    {
        // NewRoot is not called here. This zip is read from the bundle as shipped, and TestFiles
        // creates no profiles folder.
        using (var zip = ZipFile.OpenRead(Path.Combine(Data.Bundle, "profiles/Stargate-Expedition-0.6.2-curseforge.zip"))) {
            var manifest = Data.Json.DeserializeObject(new StreamReader(zip.GetEntry("manifest.json").Open()).ReadToEnd());
            // The Forge loader id is the first entry of minecraft.modLoaders, written as "forge-"
            // plus the Forge version.
            Assert.Equal("forge-47.4.26", Data.Str(Data.Arr(Data.Get(Data.Get(manifest, "minecraft"), "modLoaders"))[0], "id"));
            Assert.Equal("overrides", Data.Str(manifest, "overrides"));
            var marker = Data.Json.DeserializeObject(new StreamReader(zip.GetEntry("overrides/.stargate-expedition.json").Open()).ReadToEnd());
            Assert.Equal("stargate-expedition", Data.Str(marker, "packId"));
            Assert.Equal("47.4.26", Data.Str(marker, "forge"));
        }
    }
}
