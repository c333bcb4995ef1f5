/*
 * Tests for SelfTest.Run over the bundle's pack.json. With a well-formed pack, it writes
 * self-test-result.json with the pack version and creates settings.json. A mod whose sha256 is
 * malformed, such as "ABC", makes it throw a message naming the jar, and it writes no result file.
 */
using System;
using System.IO;
using Xunit;

// What the window needs before it opens: SelfTest over the bundle, the pack list and the settings.
public class WindowTests
{
    [Fact]
    public void SelfTestWritesItsResultForACompleteBundle()
    {
        var root = TestFiles.NewRoot();
        TestFiles.Pack("gates.jar");

        SelfTest.Run(root);

        Assert.Equal("0.6.2", Data.Str(Data.Read(Path.Combine(root, "self-test-result.json")), "pack"));
        Assert.True(File.Exists(Path.Combine(root, "settings.json")));
    }

    [Fact]
    public void SelfTestRefusesAModWhoseHashIsNotSha256()
    {
        var root = TestFiles.NewRoot();
        Data.Write(Path.Combine(Data.Bundle, "pack.json"), new { version = "0.6.2", mods = new[] { new { name = "gates.jar", title = "Gates", sha256 = "ABC" } } });

        var error = Assert.ThrowsAny<Exception>(() => SelfTest.Run(root));

        Assert.Equal("Mod mal décrit dans pack.json : gates.jar", error.Message);
        Assert.False(File.Exists(Path.Combine(root, "self-test-result.json")));
    }
}
