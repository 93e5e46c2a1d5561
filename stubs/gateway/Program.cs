// A stand-in for the TRINITY VDI gateway, not the gateway itself: the real one prepares and
// brokers desktops on other machines. This one keeps its users, tiles and sessions in memory,
// read from gateway-data.json, and answers the receiver's API under /vdi/api/ so that the
// receiver can be tried and tested on one machine.
// Settings: --data FILE (default: gateway-data.json beside the program) and
// --sessionIdleSec N (a session idle longer than that is signed out; default 1800).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Users and tiles are read from the JSON data file once at start, while sessions, favourites,
// prepare times, event logs and tickets live only in memory and are lost when the process ends.
// Each route reads its request body first and then does all its work under the one gate lock, so
// handlers never see each other's half-made changes. A sign-in creates a session in state enrol,
// totp or ok, and /totp moves totp to ok. Routes that need ok go through SignedIn, and every POST
// except /login must also carry the session's X-Vdi-Csrf value.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataFile = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "gateway-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
var idle = TimeSpan.FromSeconds(int.Parse(app.Configuration["sessionIdleSec"] ?? "1800"));
var tiles = data["tiles"]!.AsArray().Select(t => t!.AsObject()).ToDictionary(t => (string)t["key"]!);
var users = data["users"]!.AsArray().Select(u => new Account(u!.AsObject())).ToDictionary(u => u.Name);
var sessions = new Dictionary<string, Session>();
int nextTicket = 1001;
object gate = new();
const string Cookie = "vdi_session", Device = "vdi_device";

var api = app.MapGroup("/vdi/api");

api.MapGet("/me", (HttpContext ctx) =>
{
    lock (gate)
    {
        var s = Current(ctx);
        if (s == null) return Results.Json(new { state = "login" });
        return Results.Json(new { state = s.State, user = s.User.Name, csrf = s.Csrf });
    }
});

api.MapPost("/login", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    lock (gate)
    {
        if (!users.TryGetValue(Str(b, "user"), out var u) || u.Password != Str(b, "password"))
            return Err(401, "The user name or password is not right.");
        string state = u.Enrol ? "enrol"
            : u.Secret != null && !u.Devices.Contains(ctx.Request.Cookies[Device] ?? "") ? "totp" : "ok";
        var s = new Session(Token(), u, state, Token());
        sessions[s.Id] = s;
        ctx.Response.Cookies.Append(Cookie, s.Id, new CookieOptions { Path = "/vdi/", HttpOnly = true });
        u.Event("Signed in" + (state == "ok" ? "" : " (" + state + " pending)"));
        return Results.Json(new { state, csrf = s.Csrf });
    }
});

api.MapPost("/totp", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    lock (gate)
    {
        var s = Current(ctx);
        if (s == null || s.State != "totp") return Err(401, "Sign in with your user name and password first.");
        if (CsrfRefusal(ctx, s) is { } no) return no;
        string code = Str(b, "code").Trim();
        if (!TotpOk(s.User.Secret!, code) && !s.User.Recovery.Remove(code))
            return Err(400, "That code is not right - enter the current code from your authenticator app.");
        s.State = "ok";
        if (b?["remember"]?.GetValueKind() == JsonValueKind.True)
        {
            string d = Token();
            s.User.Devices.Add(d);
            ctx.Response.Cookies.Append(Device, d, new CookieOptions { Path = "/vdi/", HttpOnly = true, MaxAge = TimeSpan.FromDays(30) });
        }
        return Results.Json(new { state = "ok" });
    }
});

api.MapGet("/tiles", (HttpContext ctx) =>
{
    lock (gate)
    {
        var s = SignedIn(ctx, false, out var no);
        if (s == null) return no!;
        var items = new JsonArray();
        foreach (var t in s.User.Tiles.Select(k => tiles[k]))
        {
            var it = (JsonObject)t.DeepClone();
            it.Remove("host"); it.Remove("program"); it.Remove("prepareSec"); it.Remove("load");
            it["fav"] = s.User.Favs.Contains(Key(t));
            if (s.User.Sessions.TryGetValue(Key(t), out var st)) it["session"] = new JsonObject { ["state"] = st };
            items.Add(it);
        }
        return Results.Json(new JsonObject { ["items"] = items });
    }
});

api.MapPost("/launch", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    lock (gate)
    {
        var s = SignedIn(ctx, true, out var no);
        if (s == null) return no!;
        var t = s.User.Tiles.Select(k => tiles[k])
            .FirstOrDefault(x => Str(x, "poolId") == Str(b, "poolId") && Str(x, "appId") == Str(b, "appId"));
        if (t == null) return Err(404, "This desktop or app is not assigned to you.");
        if (t["inWindow"]?.GetValueKind() == JsonValueKind.False) return Err(409, Str(t, "why"));
        var po = t["policy"];
        if (po?["recorded"]?.GetValueKind() != JsonValueKind.False || !(po["clients"]?.AsArray().Any(c => (string?)c == "rdp") ?? false))
            return Err(403, Str(t, "name") + " opens only in the web portal.");
        int prepare = (int?)t["prepareSec"] ?? 0;
        var started = s.User.Prepared.TryGetValue(Key(t), out var at) ? at : s.User.Prepared[Key(t)] = DateTime.UtcNow;
        if (DateTime.UtcNow - started < TimeSpan.FromSeconds(prepare))
            return Results.Json(new { wait = true, message = Str(t, "name") + " is being prepared...", retryAfterSec = 2 });
        var rdp = new StringBuilder()
            .Append("full address:s:").Append(Str(t, "host")).Append("\r\n")
            .Append("username:s:").Append(s.User.Name).Append("\r\n")
            .Append("screen mode id:i:2\r\nprompt for credentials:i:0\r\n");
        if (Str(t, "kind") == "app")
            rdp.Append("remoteapplicationmode:i:1\r\nremoteapplicationname:s:").Append(Str(t, "name"))
               .Append("\r\nremoteapplicationprogram:s:").Append(Str(t, "program")).Append("\r\n");
        bool resume = s.User.Sessions.ContainsKey(Key(t));
        s.User.Sessions[Key(t)] = "running";
        s.User.Event((resume ? "Resumed " : "Opened ") + Str(t, "name") + " with " + Str(b, "client"));
        return Results.Json(new { native = new { kind = "rdp", fileName = Str(t, "name") + ".rdp", content = rdp.ToString() } });
    }
});

api.MapPost("/slow", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    lock (gate)
    {
        var s = SignedIn(ctx, true, out var no);
        if (s == null) return no!;
        var u = s.User;
        var checks = new List<JsonObject>();
        var running = u.Sessions.Where(x => x.Value == "running").Select(x => tiles[x.Key]).ToList();
        checks.Add(running.Count > 0
            ? Check("Your session", "ok", running.Count + " running: " + string.Join(", ", running.Select(t => Str(t, "name"))), "")
            : u.Sessions.Count > 0 ? Check("Your session", "warn", "Your sessions are disconnected.", "Resume one from the tiles.")
            : Check("Your session", "none", "No session is open.", "Open a desktop first, then check again."));
        foreach (var t in running)
        {
            int load = (int?)t["load"] ?? 0;
            checks.Add(Check("Machine of " + Str(t, "name"), load > 85 ? "bad" : load > 60 ? "warn" : "ok", "CPU at " + load + "%",
                load > 60 ? "Close programs you do not need, or sign out and in to move to another machine." : ""));
        }
        var closed = u.Tiles.Select(k => tiles[k]).Where(t => t["inWindow"]?.GetValueKind() == JsonValueKind.False).ToList();
        checks.Add(Check("Pool", closed.Count == 0 ? "ok" : "warn",
            closed.Count == 0 ? "All your desktops and apps are available." : closed.Count + " not available now.",
            string.Join(" ", closed.Select(t => Str(t, "why")))));
        string worst = checks.Any(c => Str(c, "state") == "bad") ? "bad" : checks.Any(c => Str(c, "state") == "warn") ? "warn" : "ok";
        var answer = new JsonObject
        {
            ["summary"] = worst == "bad" ? "We found a problem that slows your desktop."
                : worst == "warn" ? "Some things need attention." : "Everything we can measure looks fine.",
            ["checks"] = new JsonArray(checks.ToArray()),
        };
        if (b?["ticket"]?.GetValueKind() == JsonValueKind.True)
        {
            if (u.Ticket != null) answer["ticketError"] = "You already have ticket " + u.Ticket + " open - IT will contact you.";
            else
            {
                u.Ticket = "T-" + nextTicket++;
                u.Event("Opened ticket " + u.Ticket + " (" + worst + "): " + Str(b, "note"));
                answer["ticket"] = u.Ticket;
            }
        }
        return Results.Json(answer);
    }
});

api.MapPost("/fav", async (HttpContext ctx) =>
{
    var b = await Body(ctx);
    lock (gate)
    {
        var s = SignedIn(ctx, true, out var no);
        if (s == null) return no!;
        string key = Str(b, "key");
        if (!s.User.Tiles.Contains(key)) return Err(404, "This desktop or app is not assigned to you.");
        bool on = b?["on"]?.GetValueKind() == JsonValueKind.True;
        if (on) s.User.Favs.Add(key); else s.User.Favs.Remove(key);
        return Results.Json(new { key, fav = on });
    }
});

api.MapGet("/events", (HttpContext ctx) =>
{
    lock (gate)
    {
        var s = SignedIn(ctx, false, out var no);
        if (s == null) return no!;
        return Results.Json(new { items = s.User.Events });
    }
});

api.MapPost("/logout", (HttpContext ctx) =>
{
    lock (gate)
    {
        var s = Current(ctx);
        if (s == null) return Results.Json(new { });
        if (CsrfRefusal(ctx, s) is { } no) return no;
        sessions.Remove(s.Id);
        foreach (var k in s.User.Sessions.Keys.ToList()) s.User.Sessions[k] = "disconnected";
        s.User.Event("Signed out");
        ctx.Response.Cookies.Delete(Cookie, new CookieOptions { Path = "/vdi/" });
        return Results.Json(new { });
    }
});

app.Run();

// The caller's session, or null when it has none or it has been idle too long.
Session? Current(HttpContext ctx)
{
    if (!sessions.TryGetValue(ctx.Request.Cookies[Cookie] ?? "", out var s)) return null;
    if (DateTime.UtcNow - s.Seen > idle) { sessions.Remove(s.Id); return null; }
    s.Seen = DateTime.UtcNow;
    return s;
}

Session? SignedIn(HttpContext ctx, bool post, out IResult? refusal)
{
    var s = Current(ctx);
    refusal = s == null || s.State != "ok" ? Err(401, "You are not signed in.")
        : post ? CsrfRefusal(ctx, s) : null;
    return refusal == null ? s : null;
}

// A POST without the session's anti-forgery value is refused; null when it carries it.
static IResult? CsrfRefusal(HttpContext ctx, Session s) =>
    ctx.Request.Headers["X-Vdi-Csrf"] == s.Csrf ? null : Err(403, "The request was refused (anti-forgery check).");

static IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static JsonObject Check(string label, string state, string detail, string hint) =>
    new() { ["label"] = label, ["state"] = state, ["detail"] = detail, ["hint"] = hint };

static string Str(JsonNode? n, string name) => n?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

static string Key(JsonNode t) => Str(t, "key");

static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

static async Task<JsonNode?> Body(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body); } catch (JsonException) { return null; }
}

// RFC 6238: HMAC-SHA1 over the 30-second step, 6 digits; the step before and after count too.
static bool TotpOk(string secret, string code)
{
    var key = new List<byte>();
    int bits = 0, acc = 0;
    foreach (char c in secret.ToUpperInvariant().TrimEnd('='))
    {
        acc = acc << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
        if ((bits += 5) >= 8) key.Add((byte)(acc >> (bits -= 8)));
    }
    long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
    for (long t = step - 1; t <= step + 1; t++)
    {
        var msg = BitConverter.GetBytes(t);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(key.ToArray(), msg);
        int o = h[^1] & 0xf;
        int bin = (h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3];
        if ((bin % 1000000).ToString("D6") == code) return true;
    }
    return false;
}

sealed class Account(JsonObject d)
{
    public string Name = (string)d["user"]!;
    public string Password = (string)d["password"]!;
    public string? Secret = (string?)d["totpSecret"];
    public bool Enrol = (bool?)d["enrol"] ?? false;
    public List<string> Recovery = d["recoveryCodes"]?.AsArray().Select(c => (string)c!).ToList() ?? new();
    public List<string> Tiles = d["tiles"]?.AsArray().Select(c => (string)c!).ToList() ?? new();
    public Dictionary<string, string> Sessions = d["sessions"]?.AsObject().ToDictionary(p => p.Key, p => (string)p.Value!) ?? new();
    public Dictionary<string, DateTime> Prepared = new();
    public HashSet<string> Favs = new(), Devices = new();
    public List<object> Events = new();
    public string? Ticket;
    public void Event(string what) => Events.Add(new { time = DateTime.UtcNow, what });
}

sealed class Session(string id, Account user, string state, string csrf)
{
    public string Id = id, State = state, Csrf = csrf;
    public Account User = user;
    public DateTime Seen = DateTime.UtcNow;
}
