/*
 * Builds the files the tests run against: a fresh data root, a pack in the bundle and an installed
 * game. Data.Root is static and shared, so each test calls NewRoot first, and the assembly
 * attribute turns off parallel tests so that no two tests swap it under each other. Pack writes
 * into Data.Bundle, which NewRoot does not change, so each Pack call first clears what the last
 * one left. Game writes java.json, the vanilla and Forge version JSONs with their libraries, an
 * asset index and one asset object, each hash computed from the file just written. Engine runs
 * engine.ps1 the way the window does for profile actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Data folders, packs and installed game files for the tests: Data.Root is static, so each test makes its own.
internal static class TestFiles
{
    public static string Stubs
    {
        // Walks up from the bundle, one parent at a time, until a folder holding "stubs" is found.
        // Such a folder must exist somewhere above the bundle.
        get {
            var dir = new DirectoryInfo(Data.Bundle);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }
    }

    public static string NewRoot()
    {
        // A GUID in "N" form, with 32 hex digits and no dashes, makes each root unique in the temp
        // folder.
        Data.Root = Path.Combine(Path.GetTempPath(), "stargate-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data.Root);
        return Data.Root;
    }

    // A pack of jars in the bundle's mods/ and its pack.json; name → sha256.
    public static Dictionary<string, string> Pack(params string[] names)
    {
        var mods = Path.Combine(Data.Bundle, "mods");
        // The bundle is shared across tests, so jars from an earlier Pack call are removed first.
        // Otherwise they would sit in mods without being listed in pack.json.
        if (Directory.Exists(mods)) Directory.Delete(mods, true);
        Directory.CreateDirectory(mods);
        var hashes = new Dictionary<string, string>();
        foreach (var name in names) {
            // The content "jar " plus the name gives each jar a distinct hash.
            File.WriteAllText(Path.Combine(mods, name), "jar " + name);
            hashes[name] = Data.Hash(Path.Combine(mods, name), "SHA256");
        }
        // Each mod's title is "Mod " plus its file name without extension, so "gates.jar" becomes
        // "Mod gates", the name the install error messages use.
        Data.Write(Path.Combine(Data.Bundle, "pack.json"), new { version = "0.6.2",
            mods = names.Select(n => new { name = n, title = "Mod " + Path.GetFileNameWithoutExtension(n), sha256 = hashes[n] }).ToArray() });
        return hashes;
    }

    /// <summary>
    /// Writes the library under the game's libraries folder and returns its entry for a version
    /// JSON. With url false, both sha1 and url are empty, so the library has no download source.
    /// </summary>
    static object Library(string name, string path, byte[] content, bool url = true)
    {
        var file = Path.Combine(Data.Game, "libraries", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, content);
        return new { name, downloads = new { artifact = new { path,
            sha1 = url ? Data.Hash(file, "SHA1") : "", url = url ? "https://libraries.minecraft.net/" + path : "" } } };
    }

    /// <summary>
    /// Objects are stored by hash under a folder named by the first two characters. For example, a
    /// hash starting "ab" goes to objects/ab/ plus the full hash.
    /// </summary>
    static string Object(string hash) { return Path.Combine(Data.Game, "assets", "objects", hash.Substring(0, 2), hash); }

    // What Install's downloads would leave: java.json, both version JSONs, their libraries, the assets.
    public static void Game()
    {
        Data.Write(Path.Combine(Data.Root, "java.json"), new { path = Path.Combine(Stubs, "java") });
        var natives = new MemoryStream();
        using (var zip = new ZipArchive(natives, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("lwjgl.dll").Open())) writer.Write("dll");
        // The asset is written to a temporary file first, because its SHA-1, and so its object
        // path, is only known after hashing.
        var asset = Path.Combine(Data.Root, "asset.tmp");
        File.WriteAllText(asset, "sound");
        var assetHash = Data.Hash(asset, "SHA1");
        Directory.CreateDirectory(Path.GetDirectoryName(Object(assetHash)));
        File.Move(asset, Object(assetHash));
        // The index is written before the version JSON, so its SHA-1 can go into assetIndex.
        var index = Path.Combine(Data.Game, "assets", "indexes", "5.json");
        Data.Write(index, new { objects = new Dictionary<string, object> { { "minecraft/sounds/gate.ogg", new { hash = assetHash, size = 5 } } } });
        // The vanilla JSON mixes plain arguments with rule objects. One is a quick-play pair
        // allowed only when its feature is on, and one is a flag allowed only on "osx".
        // ServicesTests checks both.
        Data.Write(Path.Combine(Data.Game, "versions", "1.20.1", "1.20.1.json"), new {
            id = "1.20.1",
            assetIndex = new { id = "5", url = "https://piston-meta.mojang.com/5.json", sha1 = Data.Hash(index, "SHA1") },
            libraries = new[] {
                Library("com.mojang:brigadier:1.1.8", "com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar", Encoding.UTF8.GetBytes("brigadier")),
                Library("org.lwjgl:lwjgl:3.3.1:natives-windows", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar", natives.ToArray()) },
            arguments = new {
                game = new object[] { "--username", "${auth_player_name}", "--accessToken", "${auth_access_token}", "--version", "${version_name}",
                    new { rules = new[] { new { action = "allow", features = new Dictionary<string, bool> { { "is_quick_play_multiplayer", true } } } },
                          value = new[] { "--quickPlayMultiplayer", "${quickPlayMultiplayer}" } } },
                jvm = new object[] {
                    new { rules = new[] { new { action = "allow", os = new { name = "osx" } } }, value = "-XstartOnFirstThread" },
                    "-Djava.library.path=${natives_directory}", "-cp", "${classpath}" } } });
        // The Forge JSON's only library is written with url false. InstallTests deletes it to
        // reach the repair message.
        Data.Write(Path.Combine(Data.Game, "versions", GameRuntime.Version, GameRuntime.Version + ".json"), new {
            id = GameRuntime.Version, mainClass = "cpw.mods.bootstraplauncher.BootstrapLauncher",
            libraries = new[] { Library("net.minecraftforge:forge:1.20.1-47.4.26:client", "net/minecraftforge/forge/1.20.1-47.4.26/forge-1.20.1-47.4.26-client.jar", Encoding.UTF8.GetBytes("forge"), false) },
            arguments = new { game = new[] { "--launchTarget", "forgeclient" }, jvm = new[] { "-DlibraryDirectory=${library_directory}" } } });
    }

    // The engine as the window's RunProfileEngine starts it, for the actions that take a profile folder.
    public static void Engine(string action, string profile)
    {
        var psi = new ProcessStartInfo("WindowsPowerShell\\v1.0\\powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "
            + GameRuntime.WindowsQuote(Path.Combine(Data.Bundle, "engine.ps1")) + " -Action " + action + " -DataRoot " + GameRuntime.WindowsQuote(Data.Root)
            + " -ProfilePath " + GameRuntime.WindowsQuote(profile)) { UseShellExecute = false, RedirectStandardOutput = true };
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // block the child while the test waits for it.
        using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
    }
}
