/*
 * Answers from what each request carries, unlike the real services: polling the token endpoint
 * with the device code gives tokens at once, where the real endpoint returns authorization_pending
 * until the user signs in, and any refresh token starting with ms-refresh- is accepted, even one
 * never issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Stand-in for the Microsoft, Xbox and Minecraft sign-in services, handed to MicrosoftAuth's internal
// constructor: each endpoint that MicrosoftAuth calls answers from what it was sent.
internal sealed class SignInServices : HttpMessageHandler
{
    public bool HasProfile = true;
    int issued;

    static HttpResponseMessage Answer(object body, HttpStatusCode code = HttpStatusCode.OK)
    {
        return new HttpResponseMessage(code) { Content = new StringContent(Data.Json.Serialize(body), Encoding.UTF8, "application/json") };
    }
    static Dictionary<string, string> Form(string body)
    {
        return body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0],
            p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
    }
    HttpResponseMessage Tokens()
    {
        issued++;
        return Answer(new { access_token = "ms-access-" + issued, refresh_token = "ms-refresh-" + issued, expires_in = 3600 });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string url = request.RequestUri.AbsoluteUri;
        string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        if (url.EndsWith("/oauth2/v2.0/devicecode"))
            return Answer(new { device_code = "device-" + Form(body)["client_id"], user_code = "STAR-GATE",
                verification_uri = "https://www.microsoft.com/link", expires_in = 900, interval = 1 });
        if (url.EndsWith("/oauth2/v2.0/token")) {
            var form = Form(body);
            if (form["grant_type"] == "urn:ietf:params:oauth:grant-type:device_code" && form["device_code"] == "device-" + form["client_id"]) return Tokens();
            if (form["grant_type"] == "refresh_token" && form["refresh_token"].StartsWith("ms-refresh-")) return Tokens();
            return Answer(new { error = "invalid_grant" }, HttpStatusCode.BadRequest);
        }
        var sent = Data.Json.DeserializeObject(body);
        if (url == "https://user.auth.xboxlive.com/user/authenticate") {
            string ticket = Data.Str(Data.Get(sent, "Properties"), "RpsTicket");
            if (!ticket.StartsWith("d=ms-access-")) return Answer(new { }, HttpStatusCode.Unauthorized);
            return Answer(new { Token = "xbl-" + ticket.Substring(2), DisplayClaims = new { xui = new[] { new { uhs = "4242" } } } });
        }
        if (url == "https://xsts.auth.xboxlive.com/xsts/authorize") {
            string user = Convert.ToString(Data.Arr(Data.Get(Data.Get(sent, "Properties"), "UserTokens")).FirstOrDefault());
            if (user == null || !user.StartsWith("xbl-")) return Answer(new { }, HttpStatusCode.Unauthorized);
            return Answer(new { Token = "xsts-" + user, DisplayClaims = new { xui = new[] { new { uhs = "4242", xid = "2535400000000000" } } } });
        }
        if (url == "https://api.minecraftservices.com/authentication/login_with_xbox") {
            string identity = Data.Str(sent, "identityToken");
            if (!identity.StartsWith("XBL3.0 x=4242;xsts-")) return Answer(new { }, HttpStatusCode.Unauthorized);
            return Answer(new { access_token = "mc-" + identity.Substring("XBL3.0 x=4242;xsts-xbl-".Length), expires_in = 86400 });
        }
        if (url == "https://api.minecraftservices.com/minecraft/profile") {
            var auth = request.Headers.Authorization;
            if (auth == null || !auth.Parameter.StartsWith("mc-")) return Answer(new { }, HttpStatusCode.Unauthorized);
            if (!HasProfile) return Answer(new { error = "NOT_FOUND" }, HttpStatusCode.NotFound);
            return Answer(new { id = "0f1e2d3c4b5a69788796a5b4c3d2e1f0", name = "Voyageur" });
        }
        return Answer(new { }, HttpStatusCode.NotFound);
    }
}
