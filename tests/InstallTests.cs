/*
 * Tests for installing the pack into the game folder, checking its mods and preparing the game
 * files. Each test first calls TestFiles.NewRoot for a fresh Data.Root, and most also call
 * TestFiles.Game for a ready java.json, versions, libraries and assets. TestFiles.Pack then writes
 * the bundle's jars and pack.json. The assertions read back the files, hashes and progress lines
 * that GameRuntime leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Install / repair the pack, verify its mods, prepare the game files.
public class InstallTests
{
    [Fact]
    public async Task InstallPackPlacesTheModsBacksUpStrayJarsAndPreparesTheGame()
    {
        TestFiles.NewRoot(); TestFiles.Game();
        var hashes = TestFiles.Pack("gates.jar", "rockets.jar");
        Directory.CreateDirectory(Path.Combine(Data.Game, "mods"));
        File.WriteAllText(Path.Combine(Data.Game, "mods", "stray.jar"), "old");
        // Progress lines are added under a lock, so the list stays intact even if the callback
        // runs on more than one thread.
        var lines = new List<string>();

        await new GameRuntime().InstallPack(line => { lock (lines) lines.Add(line); });

        foreach (var mod in hashes) Assert.Equal(mod.Value, Data.Hash(Path.Combine(Data.Game, "mods", mod.Key), "SHA256"));
        Assert.False(File.Exists(Path.Combine(Data.Game, "mods", "stray.jar")));
        // Exactly one stray.jar is left anywhere under Data.Game, so the stray jar was moved out
        // of mods rather than deleted or copied.
        Assert.Single(Directory.GetFiles(Data.Game, "stray.jar", SearchOption.AllDirectories));
        // "0.6.2" is the version that TestFiles.Pack writes into pack.json.
        Assert.Equal("0.6.2", Data.Str(Data.Read(Path.Combine(Data.Root, "installed.json")), "pack"));
        Assert.Equal(GameRuntime.Version, Data.Str(Data.Read(Path.Combine(Data.Root, "client-ready.json")), "version"));
        // lwjgl.dll exists only inside the natives jar that TestFiles.Game zips in memory, so this
        // file proves the natives were extracted.
        Assert.True(File.Exists(Path.Combine(Data.Game, "natives", "lwjgl.dll")));
        Assert.Contains("Installation des mods du pack…", lines);
        Assert.Contains("Les ressources du jeu sont prêtes.", lines);
    }

    [Fact]
    public async Task InstallPackStopsWithTheEngineMessageWhenABundledJarIsNotThePacks()
    {
        TestFiles.NewRoot(); TestFiles.Game();
        TestFiles.Pack("gates.jar");
        // Appending text changes the jar's SHA-256, so it no longer matches the hash in pack.json.
        // The message names it by the title "Mod gates", which Pack derives from "gates.jar".
        File.AppendAllText(Path.Combine(Data.Bundle, "mods", "gates.jar"), "altered");

        var error = await Assert.ThrowsAnyAsync<Exception>(() => new GameRuntime().InstallPack(_ => { }));

        Assert.Equal("Le fichier du mod Mod gates ne correspond pas au pack. Réinstalle le launcher.", error.Message);
        // A failed install must not leave installed.json behind.
        Assert.False(File.Exists(Path.Combine(Data.Root, "installed.json")));
    }

    [Fact]
    public void VerifyModsNamesAnAlteredModThenAnExtraJar()
    {
        TestFiles.NewRoot();
        TestFiles.Pack("gates.jar", "rockets.jar");
        Directory.CreateDirectory(Path.Combine(Data.Game, "mods"));
        // Copying the bundle's jars unchanged gives a mods folder that matches the pack, so the
        // first VerifyMods call must pass.
        foreach (var jar in Directory.GetFiles(Path.Combine(Data.Bundle, "mods")))
            File.Copy(jar, Path.Combine(Data.Game, "mods", Path.GetFileName(jar)));
        var runtime = new GameRuntime();
        runtime.VerifyMods();

        var rockets = Path.Combine(Data.Game, "mods", "rockets.jar");
        var original = File.ReadAllText(rockets);
        File.WriteAllText(rockets, "changed");
        Assert.Contains("Mod rockets", Assert.ThrowsAny<Exception>(() => runtime.VerifyMods()).Message);

        // The altered jar is restored first, so the next failure can only come from the extra jar.
        File.WriteAllText(rockets, original);
        File.WriteAllText(Path.Combine(Data.Game, "mods", "extra.jar"), "extra");
        Assert.Contains("extra.jar", Assert.ThrowsAny<Exception>(() => runtime.VerifyMods()).Message);
    }

    [Fact]
    public async Task PrepareAsksForARepairWhenALibraryWithoutSourceIsAbsent()
    {
        TestFiles.NewRoot(); TestFiles.Game();
        // This is the Forge client jar that TestFiles.Game writes with an empty url and sha1. With
        // no source to download from, Prepare can only ask for a repair.
        File.Delete(Path.Combine(Data.Game, "libraries", "net/minecraftforge/forge/1.20.1-47.4.26/forge-1.20.1-47.4.26-client.jar"));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => new GameRuntime().Prepare(_ => { }));

        Assert.Equal("Bibliothèque Forge absente. Relance Installer / réparer.", error.Message);
    }
}
