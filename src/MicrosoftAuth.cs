/*
 * Signs a user in through the device-code flow of the consumers OAuth endpoint, then turns the
 * resulting access token into a Minecraft Java session and profile. The chain runs through an Xbox
 * Live user token, an XSTS token and a Minecraft services login. Both Login and Refresh obtain
 * OAuth tokens and then hand them to Exchange, which performs that chain and saves the account.
 * The cached account is encrypted for the current Windows user and is tied to the client id in
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using StargateExpedition;

sealed class MicrosoftAuth
{
    /// <summary>
    /// Ends with a slash so that Form can append route names such as devicecode or token directly.
    /// </summary>
    const string Authority = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    const string Scope = "XboxLive.signin offline_access";
    readonly HttpClient http;
    readonly string clientId;
    public string ClientId { get { return clientId; } }

    /// <summary>
    /// Reads the client id from the bundled launcher-config.json. The 45-second timeout applies to
    /// every request made through this instance, including each polling request.
    /// </summary>
    public MicrosoftAuth()
    {
        var config = Data.Read(Path.Combine(Data.Bundle, "launcher-config.json"));
        clientId = Data.Str(config, "microsoftClientId");
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
    }

    /// <summary>
    /// Takes the client id and transport as given, so a caller can supply its own HttpClient; no
    /// timeout is set here.
    /// </summary>
    internal MicrosoftAuth(string appId, HttpClient transport)
    {
        clientId = appId;
        http = transport;
    }

    /// <summary>
    /// True only when the id parses as a GUID and is not Guid.Empty. A value such as "abc" fails
    /// the parse and yields false.
    /// </summary>
    public bool Configured
    {
        get
        {
            Guid value;
            return Guid.TryParse(clientId, out value) && value != Guid.Empty;
        }
    }

    public static string CachePath { get { return Path.Combine(Data.Root, "account.bin"); } }

    /// <summary>
    /// Returns null instead of throwing when the file is absent, cannot be decrypted or parsed, or
    /// belongs to another client id. The Account it builds carries no Minecraft token, so a caller
    /// still needs Refresh before playing.
    /// </summary>
    public Account Cached()
    {
        if (!File.Exists(CachePath)) return null;
        try
        {
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), null, DataProtectionScope.CurrentUser);
            var raw = Data.Map(Data.Json.DeserializeObject(Encoding.UTF8.GetString(clear)));
            // Changing the application id in the config makes any earlier saved session unusable.
            if (Data.Str(raw, "clientId") != clientId) return null;
            return new Account { Name = Data.Str(raw, "name"), Uuid = Data.Str(raw, "uuid"), RefreshToken = Data.Str(raw, "refreshToken"), ClientId = clientId };
        }
        catch { return null; }
    }

    /// <summary>
    /// Persists only the name, uuid, refresh token and client id; the Minecraft token and Xuid are
    /// not stored.
    /// </summary>
    void Save(Account value)
    {
        var clear = Encoding.UTF8.GetBytes(Data.Json.Serialize(new
        {
            clientId = clientId,
            name = value.Name,
            uuid = value.Uuid,
            refreshToken = value.RefreshToken
        }));
        Directory.CreateDirectory(Data.Root);
        // CurrentUser scope means only the same Windows user can later decrypt the file in Cached.
        var encrypted = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
        // Writing to a staging file first means the cache is not left half-written. File.Replace
        // needs an existing target, hence the Move branch for the first save.
        string staging = CachePath + ".tmp";
        File.WriteAllBytes(staging, encrypted);
        if (File.Exists(CachePath)) File.Replace(staging, CachePath, null);
        else File.Move(staging, CachePath);
    }

    public void Logout()
    {
        if (File.Exists(CachePath)) File.Delete(CachePath);
    }

    /// <summary>
    /// Login and Refresh call this before any network request, so an unconfigured launcher fails
    /// without contacting the service.
    /// </summary>
    void Check()
    {
        if (!Configured) throw new Exception("La connexion Microsoft n’est pas encore activée pour Stargate Expedition. L’administrateur doit renseigner son identifiant d’application dans launcher-config.json. Le guide d’activation est fourni.");
    }

    /// <summary>
    /// An HTTP error still returns the parsed body when it carries an error field, so callers can
    /// read OAuth codes such as authorization_pending. Only error statuses without that field throw
    /// here.
    /// </summary>
    async Task<Dictionary<string, object>> Form(string route, Dictionary<string, string> data, CancellationToken ct)
    {
        using (var response = await http.PostAsync(Authority + route, new FormUrlEncodedContent(data), ct))
        {
            string text = await response.Content.ReadAsStringAsync();
            var raw = Data.Map(Data.Json.DeserializeObject(text));
            if (!response.IsSuccessStatusCode && Data.Str(raw, "error") == "")
                throw new Exception("Microsoft ne répond pas correctement (HTTP " + (int)response.StatusCode + ").");
            return raw;
        }
    }

    public async Task<Account> Login(Action<string, string> showCode, CancellationToken ct)
    {
        Check();
        Dictionary<string, object> start = await Form("devicecode", new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "scope", Scope }
        }, ct);
        if (Data.Str(start, "error") != "") throw new Exception("L’application Microsoft n’est pas configurée pour la connexion par code : " + Data.Str(start, "error"));
        string verify = Data.Str(start, "verification_uri");
        // The verification address must match one of three expected values before it is shown to
        // the user.
        if (verify != "https://www.microsoft.com/link" && verify != "https://microsoft.com/devicelogin" && verify != "https://www.microsoft.com/devicelogin")
            throw new Exception("Adresse de connexion Microsoft inattendue.");
        showCode(Data.Str(start, "user_code"), verify);
        // The poll interval is at least 5 seconds, so a reported interval of 1 becomes 5.
        int interval = Math.Max(5, Convert.ToInt32(Data.Get(start, "interval")));
        DateTime deadline = DateTime.UtcNow.AddSeconds(Convert.ToInt32(Data.Get(start, "expires_in")));
        while (DateTime.UtcNow < deadline)
        {
            // Waits before each request, including the first. Cancelling the token ends the wait
            // by throwing.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            var poll = await Form("token", new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                { "device_code", Data.Str(start, "device_code") }
            }, ct);
            string code = Data.Str(poll, "error");
            if (code == "authorization_pending") continue;
            // Each slow_down adds five seconds for all later polls, so 5 becomes 10, then 15.
            if (code == "slow_down") { interval += 5; continue; }
            if (code != "") throw new Exception(code == "authorization_declined" ? "Connexion annulée sur Microsoft." : "La connexion Microsoft a échoué : " + code);
            // With no error code, the response holds the access and refresh tokens that Exchange
            // needs.
            return await Exchange(poll, ct);
        }
        throw new Exception("Le code de connexion a expiré. Réessaie.");
    }

    /// <summary>
    /// Uses the saved refresh token to obtain a fresh session without showing a code again. It
    /// fails with a reconnect message if no usable cache exists.
    /// </summary>
    public async Task<Account> Refresh(CancellationToken ct)
    {
        Check();
        Account cached = Cached();
        if (cached == null || String.IsNullOrEmpty(cached.RefreshToken)) throw new Exception("Connecte ton compte Microsoft avant de jouer.");
        var ms = await Form("token", new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "grant_type", "refresh_token" },
            { "refresh_token", cached.RefreshToken },
            { "scope", Scope }
        }, ct);
        if (Data.Str(ms, "error") != "") throw new Exception("Ta session a expiré. Reconnecte ton compte Microsoft.");
        // Keeps the old refresh token when the response omits one, so Save does not overwrite the
        // cache with an empty value.
        if (Data.Str(ms, "refresh_token") == "") ms["refresh_token"] = cached.RefreshToken;
        return await Exchange(ms, ct);
    }

    /// <summary>
    /// Sends a JSON body with the Xbox contract header. On failure the message is chosen by URL:
    /// Minecraft services with 401 or 403, any XSTS error, and otherwise a generic status message.
    /// </summary>
    async Task<Dictionary<string, object>> Post(string url, object body, CancellationToken ct)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
        {
            request.Content = new StringContent(Data.Json.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
            using (var response = await http.SendAsync(request, ct))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    if (url.Contains("minecraftservices") && (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized))
                        throw new Exception("Minecraft refuse l’application ou la session. Vérifie l’autorisation de l’application et reconnecte le compte.");
                    if (url.Contains("xsts")) throw new Exception("Xbox refuse la connexion. Vérifie le profil Xbox et les restrictions du compte Microsoft.");
                    throw new Exception("Connexion interrompue par le service (HTTP " + (int)response.StatusCode + ").");
                }
                return Data.Map(Data.Json.DeserializeObject(text));
            }
        }
    }

    async Task<Account> Exchange(Dictionary<string, object> ms, CancellationToken ct)
    {
        string access = Data.Str(ms, "access_token");
        if (access == "") throw new Exception("Microsoft n’a pas fourni de session valide.");
        var xbl = await Post("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + access },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        }, ct);
        var xsts = await Post("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { Data.Str(xbl, "Token") } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        }, ct);
        // The user hash comes from the first xui claim; an empty claim list stops the chain here.
        var claims = Data.Arr(Data.Get(Data.Get(xsts, "DisplayClaims"), "xui"));
        if (claims.Length == 0) throw new Exception("Le profil Xbox est incomplet.");
        string uhs = Data.Str(claims[0], "uhs");
        var login = await Post("https://api.minecraftservices.com/authentication/login_with_xbox", new
        {
            identityToken = "XBL3.0 x=" + uhs + ";" + Data.Str(xsts, "Token")
        }, ct);
        string minecraft = Data.Str(login, "access_token");
        // The profile request is a GET with a bearer token, so it is sent here rather than through
        // Post. A 404 response means the account has no Java profile.
        using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile"))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", minecraft);
            using (var response = await http.SendAsync(request, ct))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) throw new Exception("Ce compte ne dispose pas d’un profil Minecraft Java. Vérifie l’achat ou l’abonnement et crée le profil sur minecraft.net.");
                if (!response.IsSuccessStatusCode) throw new Exception("Impossible de vérifier le profil Minecraft Java.");
                var profile = Data.Map(Data.Json.DeserializeObject(await response.Content.ReadAsStringAsync()));
                string uuid = Data.Str(profile, "id");
                string name = Data.Str(profile, "name");
                // The profile id must be exactly 32 characters, the undashed form, and the name
                // must be non-empty.
                if (uuid.Length != 32 || name == "") throw new Exception("Profil Minecraft Java invalide.");
                var account = new Account { Name = name, Uuid = uuid, MinecraftToken = minecraft, RefreshToken = Data.Str(ms, "refresh_token"), Xuid = Data.Str(claims[0], "xid"), ClientId = clientId };
                // Saving before returning lets a later Cached and Refresh pick up this account and
                // its refresh token.
                Save(account);
                return account;
            }
        }
    }
}
