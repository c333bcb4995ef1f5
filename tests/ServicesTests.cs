/*
 * Tests for the server status line, the Microsoft sign-in flow and the direct game start. Status
 * queries go to local sockets: StatusServer serves a running server, and a listener that is opened
 * and then stopped gives a port with nothing on it. Sign-in runs MicrosoftAuth against an
 * HttpClient whose handler is SignInServices, so no real service is contacted. The start tests use
 * TestFiles.Game's version files. They check the launch log and the argument list built from the
 * version JSON rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using StargateExpedition;
using Xunit;

// Server status, Microsoft sign-in and the direct game start.
public class ServicesTests
{
    [Fact]
    public async Task StatusShowsThePlayersOfARunningServer()
    {
        using (var server = new StatusServer(3, 20)) {
            var status = await ServerStatus.Query("127.0.0.1:" + server.Port);
            // The status reads as a fixed text with the 3 and 20 passed to StatusServer, followed
            // by a measured ping in ms.
            Assert.Matches("^EN LIGNE · 3 / 20 JOUEURS · [0-9]+ ms$", status);
        }
    }

    [Fact]
    public async Task StatusTellsAnUnreachableServerAndAMissingAddress()
    {
        // Port 0 lets the system choose a free port. The listener is stopped right away, so the
        // port is known but nothing accepts on it.
        var closed = new TcpListener(IPAddress.Loopback, 0); closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
        Assert.Equal("SERVEUR INJOIGNABLE", await ServerStatus.Query("127.0.0.1:" + port));
        // An address of only whitespace counts as missing, not as unreachable.
        Assert.Equal("ADRESSE À CONFIGURER", await ServerStatus.Query(" "));
    }

    [Fact]
    public async Task SignInCachesTheAccountRefreshesItAndSignsOut()
    {
        TestFiles.NewRoot();
        var auth = new MicrosoftAuth("6a2f1c9e-3b7d-4e58-9c0a-1d2e3f4a5b6c", new HttpClient(new SignInServices()));
        string code = null;

        // The callback receives the device code to show and a URL. The test keeps only the code.
        var account = await auth.Login((c, url) => code = c, CancellationToken.None);

        Assert.Equal("STAR-GATE", code);
        Assert.Equal("Voyageur", account.Name);
        Assert.Equal("mc-ms-access-1", account.MinecraftToken);
        var cached = auth.Cached();
        Assert.Equal(account.Name, cached.Name);
        Assert.Equal(account.Uuid, cached.Uuid);
        // Refresh must return a new Minecraft token, "-2" where the login gave "-1".
        Assert.Equal("mc-ms-access-2", (await auth.Refresh(CancellationToken.None)).MinecraftToken);
        auth.Logout();
        // After Logout, nothing is cached, so Cached returns null.
        Assert.Null(auth.Cached());
    }

    [Fact]
    public async Task SignInRefusesAnAccountWithoutJavaProfileAndAnInactiveApplication()
    {
        TestFiles.NewRoot();
        var auth = new MicrosoftAuth("6a2f1c9e-3b7d-4e58-9c0a-1d2e3f4a5b6c", new HttpClient(new SignInServices { HasProfile = false }));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => auth.Login((c, url) => { }, CancellationToken.None));
        Assert.StartsWith("Ce compte ne dispose pas d’un profil Minecraft Java", error.Message);

        // MicrosoftAuth built without a client id and HttpClient refuses to sign in at all.
        error = await Assert.ThrowsAnyAsync<Exception>(() => new MicrosoftAuth().Login((c, url) => { }, CancellationToken.None));
        Assert.StartsWith("La connexion Microsoft n’est pas encore activée", error.Message);
    }

    [Fact]
    public void StartRunsJavaAndLogsTheGameWithTheTokenMasked()
    {
        TestFiles.NewRoot(); TestFiles.Game();
        var closed = new ManualResetEventSlim();
        string last = null;
        var account = new Account { Name = "Voyageur", Uuid = "0fabf4db4fc9e28984e52b5d08b5f9df", MinecraftToken = "secret-token" };

        new GameRuntime().Start(account, new Settings(), "client", line => { last = line; closed.Set(); });

        Assert.True(closed.Wait(20000));
        Assert.Equal("Le jeu est fermé.", last);
        var log = File.ReadAllLines(Path.Combine(Data.Root, "game-launch.log"));
        Assert.Equal("[MASQUÉ]", log[Array.IndexOf(log, "--accessToken") + 1]);
        // --launchTarget comes from the Forge version JSON, so the launch merged both version
        // files.
        Assert.Contains("--launchTarget", log);
        Assert.DoesNotContain(log, l => l.Contains("secret-token"));
        Assert.Equal("Connecte ton compte Microsoft avant de jouer.", Assert.ThrowsAny<Exception>(() =>
            new GameRuntime().Start(new Account { Name = "Voyageur", Uuid = account.Uuid }, new Settings(), "client", _ => { })).Message);
    }

    [Fact]
    public void ArgumentsFollowTheFeatureAndSystemRules()
    {
        TestFiles.NewRoot(); TestFiles.Game();
        var account = new Account { Name = "Voyageur", Uuid = "0fabf4db4fc9e28984e52b5d08b5f9df", MinecraftToken = "token" };

        var args = new GameRuntime().Arguments(account, new Settings { Server = "gate.example" }, "client");

        Assert.Equal("gate.example", args[args.IndexOf("--quickPlayMultiplayer") + 1]);
        // -XstartOnFirstThread carries only an "osx" rule in the version JSON, so it is left out
        // here.
        Assert.DoesNotContain("-XstartOnFirstThread", args);
        // A default Settings gives 6 GB of memory.
        Assert.Contains("-Xmx6G", args);
        // With an empty server, the quick-play feature is off, so its whole argument pair is
        // dropped.
        Assert.DoesNotContain("--quickPlayMultiplayer", new GameRuntime().Arguments(account, new Settings { Server = "" }, "client"));
    }
}
