using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorroBex;

/// <summary>The gateway said no. The text is the gateway's own sentence, already readable.</summary>
public sealed class GatewayException : Exception
{
    public int Status { get; private set; }   // HTTP status; 0 means it never got that far (offline / not the portal)
    public GatewayException(int status, string message) : base(message) { Status = status; }
}

/// <summary>
/// The gateway's HTTP API. One object holds the session cookie and the anti-forgery value for
/// the whole session, so use the same object for every request.
/// </summary>
public sealed class GatewayClient : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>True when an http(s) address lies on the given origin (scheme://host:port).</summary>
    public static bool OriginIs(string uri, string origin)
    {
        return !string.IsNullOrEmpty(origin) && Uri.TryCreate(uri, UriKind.Absolute, out Uri u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            && string.Equals(u.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where the portal lives, e.g. https://gateway:8443/vdi/.</summary>
    public Uri Base { get; private set; }
    /// <summary>Anti-forgery value the gateway gave us; echoed back on every non-GET.</summary>
    public string Csrf { get; private set; }

    /// <summary>
    /// Each client gets its own handler, and so its own cookie jar and session.
    /// </summary>
    public GatewayClient(Uri baseUri) : this(baseUri, new HttpClientHandler()) { }

    private readonly CookieContainer _jar = new CookieContainer();

    // Seam for tests: give it an in-process handler.
    internal GatewayClient(Uri baseUri, HttpClientHandler h)
    {
        Base = baseUri;
        Csrf = "";
        h.CookieContainer = _jar;
        h.UseCookies = true;
        // Redirects are not followed, so a 3xx reaches Call and turns into a clear error instead
        // of HTML that fails as JSON.
        h.AllowAutoRedirect = false;                   // a login page looks identical to bad JSON, so find out
        h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        // 75 seconds covers slow launches; when it runs out, Call reports it as a timeout with
        // status 0.
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(75) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.Agent + "/" + AppInfo.Version + " (" + AppInfo.Platform + ")");
    }

    /// <summary>Accepts the portal address or its vportal.html page; always returns the /vdi/ address.</summary>
    public static Uri Normalize(string input, out string error)
    {
        error = null;
        string s = (input ?? "").Trim();
        if (s.Length == 0) { error = "Enter the address of the gateway."; return null; }
        if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri u)) { error = "This is not a valid address."; return null; }
        // HTTPS only; plain HTTP is allowed for loopback addresses.
        bool localhost = u.IsLoopback;
        if (u.Scheme != Uri.UriSchemeHttps && !(localhost && u.Scheme == Uri.UriSchemeHttp))
        { error = "The gateway must be reached over HTTPS."; return null; }
        if (!string.IsNullOrEmpty(u.UserInfo)) { error = "The address must not contain a user name or password."; return null; }
        // The path is compared without trailing slashes, so "/vdi/" and "/vdi" give the same
        // result.
        string p = u.AbsolutePath.TrimEnd('/');
        if (p.EndsWith("/vportal.html", StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - "/vportal.html".Length);
        if (!p.EndsWith("/vdi", StringComparison.OrdinalIgnoreCase)) p += "/vdi";
        // Query and fragment are dropped here, and the trailing slash makes relative paths like
        // "api/me" resolve under /vdi/.
        return new UriBuilder(u.Scheme, u.Host, u.Port, p + "/").Uri;
    }

    /// <summary>Scheme://host:port of the gateway.</summary>
    public string Origin { get { return Base.GetLeftPart(UriPartial.Authority); } }

    /// <summary>The session cookies.</summary>
    public IEnumerable<Cookie> Cookies()
    {
        foreach (Cookie c in _jar.GetCookies(Base)) yield return c;
    }

    // ---------------------------------------------------------------- calls

    private async Task<JsonElement> Call(string op, object body, string qs, CancellationToken ct)
    {
        // Base ends in "/", so "api/tiles" resolves to ".../vdi/api/tiles". Without the slash it
        // would replace the last path segment.
        Uri u = new Uri(Base, "api/" + op + (string.IsNullOrEmpty(qs) ? "" : "?" + qs));
        using (var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, u))
        {
            req.Headers.Add("X-Vdi", "1");
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true, NoCache = true };
            if (body != null)
            {
                string json = JsonSerializer.Serialize(body);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // The anti-forgery value goes only on POSTs and only after a login or a "me" call
                // has supplied one.
                if (!string.IsNullOrEmpty(Csrf)) req.Headers.Add("X-Vdi-Csrf", Csrf);
            }

            HttpResponseMessage rs;
            try { rs = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { throw new GatewayException(0, "The gateway did not answer in time."); }
            catch (HttpRequestException ex) { throw new GatewayException(0, "Cannot reach the gateway: " + Inner(ex)); }

            using (rs)
            {
                string text = await rs.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonElement j;
                // An empty body counts as an empty object, so a bodiless 2xx still succeeds. Clone
                // keeps the element usable after the document is gone.
                try { j = string.IsNullOrWhiteSpace(text) ? JsonDocument.Parse("{}").RootElement.Clone() : JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { j = default(JsonElement); }

                int code = (int)rs.StatusCode;
                // A redirect means the request reached something other than the portal - usually its login page.
                if (code >= 300 && code < 400)
                    throw new GatewayException(code, "The gateway redirected the request - check the address (it should be the VDI portal address).");
                if (j.ValueKind != JsonValueKind.Object)
                {
                    // A 404 without JSON means the host answered but serves no portal.
                    if (code == 404) throw new GatewayException(code, "No TRINITY VDI portal at this address.");
                    throw new GatewayException(code, "Unexpected answer from the gateway (HTTP " + code + ").");
                }
                // An error answer in JSON carries its own readable sentence in "error". Without
                // one, the text falls back to "HTTP <code>".
                if (code < 200 || code >= 300)
                    throw new GatewayException(code, Json.Str(j, "error", "HTTP " + code));
                return j;
            }
        }
    }

    /// <summary>
    /// The innermost message usually names the real cause, such as DNS or TLS, rather than a
    /// generic wrapper.
    /// </summary>
    private static string Inner(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex.Message;
    }

    public async Task<JsonElement> GetCurrentUser(CancellationToken ct = default(CancellationToken))
    {
        JsonElement j = await Call("me", null, null, ct).ConfigureAwait(false);
        string csrf = Json.Str(j, "csrf");
        // An empty or missing value keeps the anti-forgery value already held, instead of clearing
        // it.
        if (!string.IsNullOrEmpty(csrf)) Csrf = csrf;
        return j;
    }

    public async Task Login(string user, string password)
    {
        var body = new Dictionary<string, object> { { "user", user }, { "password", password } };
        JsonElement j = await Call("login", body, null, CancellationToken.None).ConfigureAwait(false);
        string csrf = Json.Str(j, "csrf");
        if (!string.IsNullOrEmpty(csrf)) Csrf = csrf;
    }

    public Task<JsonElement> Totp(string code, bool remember)
    {
        var body = new Dictionary<string, object> { { "code", code }, { "remember", remember } };
        return Call("totp", body, null, CancellationToken.None);
    }

    public Task<JsonElement> Tiles(CancellationToken ct = default(CancellationToken)) { return Call("tiles", null, null, ct); }
    public Task<JsonElement> Events() { return Call("events", null, null, CancellationToken.None); }
    public Task<JsonElement> SetFavorite(string key, bool on) { return Call("fav", new Dictionary<string, object> { { "key", key }, { "on", on } }, null, CancellationToken.None); }

    public Task<JsonElement> Launch(Dictionary<string, object> body, CancellationToken ct = default(CancellationToken)) { return Call("launch", body, null, ct); }
    public Task<JsonElement> Slow(bool ticket, string note)
    {
        return Call("slow", new Dictionary<string, object> { { "launch", "" }, { "ticket", ticket }, { "note", note ?? "" } }, null, CancellationToken.None);
    }

    public async Task Logout()
    {
        // The logout body is an empty object, not null, so it goes out as a POST with the
        // anti-forgery header.
        try { await Call("logout", new Dictionary<string, object>(), null, CancellationToken.None).ConfigureAwait(false); }
        catch (GatewayException) { /* a dead session is logged out already */ }
        // Local state is cleared even when the gateway call failed.
        Csrf = "";
        // Expiring the cookies keeps the jar from sending them again, even though this object
        // stays alive.
        foreach (Cookie c in _jar.GetCookies(Base)) c.Expired = true;   // the session cannot be reused
    }

    public void Dispose() { _http.Dispose(); }
}
