/*
 * Tests the rules behind the window without opening one. Most run GatewayClient over Fake, an
 * in-process handler that answers each request from a function and records it as method, path and
 * anti-forgery value. Others call Json, Tiles, Config and RdpLauncher directly, using Fresh for a
 * new config folder and the xfreerdp double for launches. One test writes the machine policy file
 * under /etc, so it needs write access there.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using DorroBex;
using static QuadeNix.Tests.H;

namespace QuadeNix.Tests;

/// The rules the jobs rest on: addresses, the gateway's answers, JSON, tiles, settings, launching.
public class RuleTests
{
    /// Answers every request in-process and notes method, path and anti-forgery header.
    sealed class Fake(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpClientHandler
    {
        public readonly List<string> Seen = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // A missing header is recorded as an empty string, so "GET /vdi/api/tiles " with a
            // trailing space means no anti-forgery value was sent.
            Seen.Add(r.Method + " " + r.RequestUri!.AbsolutePath + " " + string.Join("", r.Headers.TryGetValues("X-Vdi-Csrf", out var v) ? v : []));
            return Task.FromResult(answer(r));
        }
    }

    static HttpResponseMessage Answer(int code, string body, string type = "application/json") =>
        new((HttpStatusCode)code) { Content = new StringContent(body, Encoding.UTF8, type) };

    /// <summary>
    /// gw.test is never resolved: Fake answers every request in-process.
    /// </summary>
    static GatewayClient Client(Fake f) => new(new Uri("https://gw.test/vdi/"), f);

    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Normalize_GivesTheVdiAddress_OrSaysWhatIsWrong()
    {
        string? Error(string s) { GatewayClient.Normalize(s, out var e); return e; }
        // A bare host gets https and /vdi/. A page name, query and fragment are dropped, while a
        // path before them is kept, giving /portal/vdi/.
        Assert.Equal("https://vdi.company.com/vdi/", GatewayClient.Normalize("vdi.company.com", out _).ToString());
        Assert.Equal("https://gw:8443/portal/vdi/", GatewayClient.Normalize(" https://gw:8443/portal/vportal.html?x=1#top ", out _).ToString());
        Assert.Equal("https://gw/vdi/", GatewayClient.Normalize("https://gw/vdi/vportal.html", out _).ToString());
        // Plain http is accepted for localhost.
        Assert.Equal("http://localhost:8080/vdi/", GatewayClient.Normalize("http://localhost:8080/vdi", out _).ToString());
        Assert.Equal("Enter the address of the gateway.", Error(" "));
        // 99999 is above the highest TCP port, 65535.
        Assert.Equal("This is not a valid address.", Error("https://gw:99999"));
        Assert.Equal("The gateway must be reached over HTTPS.", Error("http://gw.example"));
        Assert.Equal("The address must not contain a user name or password.", Error("https://u:p@gw"));
    }

    [Fact]
    public async Task Call_TurnsEachAnswerIntoItsSentence()
    {
        async Task<GatewayException> Fault(HttpResponseMessage rs) =>
            await Assert.ThrowsAsync<GatewayException>(() => Client(new Fake(_ => rs)).Tiles());
        // A 302 is reported as a redirect, not followed.
        Assert.StartsWith("The gateway redirected the request", (await Fault(new(HttpStatusCode.Found))).Message);
        // An HTML 404 means no portal. Other HTML errors name their status.
        Assert.Equal("No TRINITY VDI portal at this address.", (await Fault(Answer(404, "<html>", "text/html"))).Message);
        Assert.Equal("Unexpected answer from the gateway (HTTP 502).", (await Fault(Answer(502, "<html>", "text/html"))).Message);
        // A JSON error text is passed through together with the HTTP status.
        var refused = await Fault(Answer(403, "{\"error\":\"Not for you.\"}"));
        Assert.Equal(("Not for you.", 403), (refused.Message, refused.Status));
        Assert.Equal("HTTP 500", (await Fault(Answer(500, "{}"))).Message);
        var f = new Fake(_ => Answer(200, ""));
        // An empty 200 body is read as an empty JSON object.
        Assert.Equal(JsonValueKind.Object, (await Client(f).Tiles()).ValueKind);
        Assert.Equal("GET /vdi/api/tiles ", f.Seen.Single());
        var offline = await Assert.ThrowsAsync<GatewayException>(() => new GatewayClient(new Uri("http://127.0.0.1:1/vdi/")).Tiles());
        // A failure to connect gives status 0.
        Assert.Equal(0, offline.Status);
        Assert.StartsWith("Cannot reach the gateway: ", offline.Message);
    }

    [Fact]
    public async Task Csrf_IsKeptOrReplaced_AndSentOnlyOnPosts()
    {
        // /me answers give csrf "one", then "", then login's "two".
        var csrf = new Queue<string>(new[] { "{\"csrf\":\"one\"}", "{\"csrf\":\"\"}", "{\"csrf\":\"two\"}" });
        var f = new Fake(r => Answer(200, r.RequestUri!.AbsolutePath.EndsWith("/fav") || r.RequestUri.AbsolutePath.EndsWith("/tiles") ? "{}" : csrf.Dequeue()));
        var gw = Client(f);
        await gw.GetCurrentUser();
        await gw.GetCurrentUser();
        await gw.SetFavorite("win11", true);
        await gw.Tiles();
        await gw.Login("alice", "pw");
        Assert.Equal("two", gw.Csrf);
        // The empty csrf from the second /me left "one" in place. Only POSTs carry the value, and
        // login's answer replaces it with "two".
        Assert.Equal(new[] { "GET /vdi/api/me ", "GET /vdi/api/me ", "POST /vdi/api/fav one", "GET /vdi/api/tiles ", "POST /vdi/api/login one" }, f.Seen);
    }

    [Fact]
    public async Task Logout_ClearsStateEvenWhenTheGatewayFails()
    {
        var gw = Client(new Fake(r => r.Method == HttpMethod.Get ? Answer(200, "{\"csrf\":\"one\"}") : Answer(500, "{\"error\":\"down\"}")));
        await gw.GetCurrentUser();
        await gw.Logout();
        // The failing logout POST throws nothing, yet the anti-forgery value is cleared.
        Assert.Equal("", gw.Csrf);
    }

    [Fact]
    public void Json_ReadsEachFieldByItsType()
    {
        var j = J("{\"s\":\"a\",\"n\":5,\"t\":true,\"z\":null,\"o\":{\"x\":1},\"a\":[1,2],\"half\":0.5,\"q\":\"42\",\"st\":\"true\"}");
        // Numbers and booleans are read as text. Null, an object or a missing key gives the
        // fallback.
        Assert.Equal(new[] { "a", "5", "true", "-", "-", "-" }, new[] { "s", "n", "t", "z", "o", "none" }.Select(k => Json.Str(j, k, "-")));
        // A non-zero number such as 0.5 counts as true, but the string "true" does not.
        Assert.Equal(new[] { true, true, false, false }, new[] { "t", "half", "st", "none" }.Select(k => Json.Bool(j, k)));
        // ReadInt accepts a numeric string ("42") but falls back for a fraction (0.5 gives -1).
        Assert.Equal(new[] { 5, 42, -1 }, new[] { "n", "q", "half" }.Select(k => Json.ReadInt(j, k, -1)));
        Assert.Equal(1, Json.ReadInt(Json.Obj(j, "o"), "x", 0));
        // Obj on an array yields something in which every key reads as missing.
        Assert.Equal("-", Json.Str(Json.Obj(j, "a"), "x", "-"));
        Assert.Equal(2, Json.Arr(j, "a").Count());
        Assert.Empty(Json.Arr(j, "s"));
        // A key whose value is null counts as absent.
        Assert.Equal(new[] { false, true }, new[] { "z", "s" }.Select(k => Json.Has(j, k)));
    }

    [Fact]
    public void Tiles_NativeNeedsRecordedFalseAndRdp_AccelNeedsTheFlag()
    {
        // A missing recorded flag counts as recorded, so only an explicit false together with rdp
        // among the clients opens natively. This matches the gateway's /launch check.
        Assert.False(Tiles.Native(J("{\"policy\":{\"clients\":[\"rdp\"]}}")));
        Assert.False(Tiles.Native(J("{\"policy\":{\"recorded\":false,\"clients\":[\"html5\"]}}")));
        Assert.True(Tiles.Native(J("{\"policy\":{\"recorded\":false,\"clients\":[\"html5\",\"rdp\"]}}")));
        Assert.False(Tiles.Accel(J("{\"policy\":{}}")));
        // accel set to 1 counts as set.
        Assert.True(Tiles.Accel(J("{\"policy\":{\"accel\":1}}")));
    }

    [Fact]
    public void Settings_AreCarriedOverOnce_AndKeepTheirOtherKeys()
    {
        // An old settings file in the config folder is read while no newer settings exist.
        string legacy = Path.Combine(Fresh(), "MWSMON", "Receiver", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "{\"gatewayUrl\":\"https://old.example\",\"lastUser\":\"eve\"}");
        Assert.Equal("https://old.example", Config.Gateway);
        Config.LastUser = "frank";
        File.WriteAllText(legacy, "{\"gatewayUrl\":\"https://older.example\"}");
        // Once LastUser is saved, the old file is no longer read, and its gateway address was kept
        // with the save.
        Assert.Equal(("https://old.example", "frank"), (Config.Gateway, Config.LastUser));
        Config.CommandLineGateway = "https://cli.example";
        // A command-line gateway beats the saved one.
        Assert.Equal("https://cli.example", Config.Gateway);
    }

    [Fact]
    public void MachinePolicy_LockedUrlWins_AndSetsKiosk()
    {
        const string dir = "/etc/trinity-receiver";
        string f = Path.Combine(dir, "gateway.json");
        // Refuses to run on a machine with a policy file, because the finally block deletes the
        // file and its folder.
        Assert.False(File.Exists(f), "this machine has a policy of its own");
        Fresh();
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(f, "{\"gatewayUrl\":\" https://locked.example \",\"lock\":true,\"kiosk\":true,\"kioskIdleMin\":500}");
            Config.CommandLineGateway = "https://cli.example";
            Config.Gateway = "https://typed.example";
            // A locked policy address is trimmed and beats both the command line and the typed
            // address, and kioskIdleMin 500 is held to 240.
            Assert.Equal(("https://locked.example", true, true, 240), (Config.Gateway, Config.GatewayLocked, Config.Kiosk, Config.KioskIdleMin));
            File.WriteAllText(f, "{\"gatewayUrl\":\"https://open.example\",\"kioskIdleMin\":0}");
            // Without lock the command line wins again, kiosk is off when missing, and
            // kioskIdleMin 0 is raised to 1.
            Assert.Equal(("https://cli.example", false, false, 1), (Config.Gateway, Config.GatewayLocked, Config.Kiosk, Config.KioskIdleMin));
            Config.CommandLineGateway = null;
            // The typed address was stored even while the lock overrode it.
            Assert.Equal("https://typed.example", Config.Gateway);
        }
        finally { File.Delete(f); Directory.Delete(dir); }
    }

    [Fact]
    public async Task RdpLauncher_CleansTheFileName_AndSaysWhenNoRdpCame()
    {
        Fresh();
        Assert.Equal("The gateway did not return a Remote Desktop file for this resource.",
            RdpLauncher.Open(J("{\"native\":{\"kind\":\"html5\",\"content\":\"x\"}}")));
        // Slash and colon are removed from the name. A name that climbs out with ../ becomes
        // desktop.rdp.
        foreach (var (name, file) in new[] { ("Sales/Q1: desk.rdp", "SalesQ1 desk.rdp"), ("../x.rdp", "desktop.rdp") })
        {
            // Deleted before each launch so the wait below sees this launch's recording.
            File.Delete(Rdp("done"));
            RdpLauncher.StdinPassword = "pw";
            Assert.Null(RdpLauncher.Open(J("{\"native\":{\"kind\":\"rdp\",\"content\":\"full address:s:h\",\"fileName\":\"" + name + "\"}}")));
            await Until(() => File.Exists(Rdp("done")));
            Assert.Equal(file, Path.GetFileName(File.ReadAllLines(Rdp("args"))[0]));
        }
    }
}
