/*
 * Each test drives the real MainWindow through the H helpers against the shared gateway process.
 * It checks what the window shows, the files left by the FreeRDP and browser doubles, and the
 * event log the gateway keeps per user. Sign-ins use the accounts in the gateway data: alice with
 * tiles, bob with an authenticator, carol still to enrol, and dave with no tiles. Gateway state is
 * kept for the whole run, so what one test does, such as a used recovery code, an open ticket or
 * new events, stays for later tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using DorroBex;
using static QuadeNix.Tests.H;

namespace QuadeNix.Tests;

/// One test per job of ../shared/JOBS.md, through the window against the gateway stand-in.
public class JobTests
{
    /// <summary>
    /// The same /vdi/ address the receiver opens in the browser for the web portal.
    /// </summary>
    static string Base => Shared.Url + "/vdi/";

    static async Task<MainWindow> SignedIn(string user, string password, bool kiosk = false)
    {
        var w = await Start(Shared.Url, kiosk);
        await SignIn(w, user, password);
        // Waits for alice's first tile or for dave's empty-list notice, so one helper serves users
        // with and without tiles.
        await Until(() => Shows(w, "Windows 11 desktop") || Shows(w, "No desktops"));
        return w;
    }

    /// What the gateway recorded for the user, read through a sign-in of its own.
    static async Task<List<string>> Events(string user, string password)
    {
        // A separate client with its own session cookie, so the window's session is untouched. Its
        // own login adds a "Signed in" event, which the list it reads already contains.
        using var gw = new GatewayClient(new Uri(Base));
        await gw.Login(user, password);
        return Json.Arr(await gw.Events(), "items").Select(e => Json.Str(e, "what")).ToList();
    }

    [AvaloniaFact]
    public async Task Start_AsksForTheGateway_OrConnectsAtOnce()
    {
        var w = await Start(null);
        // The first two visible texts are the title and the version.
        Assert.Equal(new[] { "TRINITY Receiver", "1.1.1" }, Texts(w).Take(2));
        Assert.True(Shows(w, "Connect to your company"));
        w = await Start(Shared.Url);
        Assert.True(Shows(w, "127.0.0.1 - use your company account."));
    }

    [AvaloniaFact]
    public async Task Connect_NamesTheFault_ThenSavesTheAddress()
    {
        var w = await Start(null);
        // Plain http to a non-local host is refused before any request is sent.
        Box(w, "vdi.company.com").Text = "http://example.com";
        Enter(Box(w, "vdi.company.com"));
        await Until(() => Shows(w, "The gateway must be reached over HTTPS."));
        // Nothing listens on loopback port 1, so the connection fails.
        Box(w, "vdi.company.com").Text = "http://127.0.0.1:1";
        await Click(w, "Connect", () => Shows(w, "Cannot reach the gateway"));
        Box(w, "vdi.company.com").Text = Shared.Url + "/vdi/vportal.html";
        await Click(w, "Connect", () => Shows(w, "use your company account"));
        // The address is saved as typed, including vportal.html, not as the normalized /vdi/
        // address.
        Assert.Equal(Shared.Url + "/vdi/vportal.html", Config.Gateway);
    }

    [AvaloniaFact]
    public async Task SignIn_ShowsTheRefusal_AndRemembersTheUser()
    {
        var w = await Start(Shared.Url);
        // Empty fields are refused by the window itself, with no request to the gateway.
        await Click(w, "Sign in", () => Shows(w, "Enter your user name and password."));
        await SignIn(w, "alice", "wrong");
        Assert.True(Shows(w, "The user name or password is not right."));
        // A refused sign-in clears the password box.
        Assert.Equal("", Box(w, "password").Text);
        await SignIn(w, "alice", "alice-pw");
        await Until(() => Shows(w, "Your desktops and apps"));
        // fresh: false keeps the config folder, so the saved last user fills the box.
        w = await Start(Shared.Url, fresh: false);
        Assert.Equal("alice", Box(w, "user name or user@company.com").Text);
        await Click(w, "Change gateway", () => Shows(w, "Connect to your company"));
    }

    [AvaloniaFact]
    public async Task AuthenticatorCode_RefusesAWrongOne_AndTakesARecoveryCode()
    {
        var w = await Start(Shared.Url);
        // bob has an authenticator secret, so the first sign-in stops at the code step; leaving it
        // must lead back to the sign-in form.
        await SignIn(w, "bob", "bob-pw");
        await Click(w, "Sign in as someone else", () => Shows(w, "use your company account"));
        await SignIn(w, "bob", "bob-pw");
        await Click(w, "Verify");   // an empty code does nothing
        Assert.True(Shows(w, "Authenticator code"));
        Box(w, "123456").Text = "000000";
        Enter(Box(w, "123456"));
        await Until(() => Shows(w, "That code is not right"));
        // A recovery code from bob's data. The gateway removes a recovery code when it is used, so
        // it works only once per gateway process. The checked box asks the gateway to remember the
        // device.
        Box(w, "123456").Text = "1111-2222";
        w.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        await Click(w, "Verify", () => Shows(w, "Windows 11 desktop"));
    }

    [AvaloniaFact]
    public async Task Enrol_OpensThePortal_AndGoesBackToSignIn()
    {
        var w = await Start(Shared.Url);
        await SignIn(w, "carol", "carol-pw");
        // carol is marked to enrol, so sign-in stops before any tiles are shown.
        Assert.True(Shows(w, "Set up your authenticator first"));
        await Click(w, "Open the web portal", () => File.Exists(Browser));
        await Click(w, "I have set it up", () => Shows(w, "use your company account"));
        Assert.Equal(Base, File.ReadAllText(Browser).Trim());
    }

    [AvaloniaFact]
    public async Task Tiles_ShowWhatOpensHere_AndCountTheRecordedOnes()
    {
        var w = await SignedIn("alice", "alice-pw");
        foreach (var name in new[] { "Windows 11 desktop", "Calculator", "CAD workstation", "GPU desktop", "Lab desktop", "Linux desktop" })
            Assert.True(Shows(w, name), name);
        Assert.False(Shows(w, "Finance desktop"));
        Assert.True(Shows(w, "1 recorded desktop / app open only in the web portal"));
        Assert.True(Shows(w, "Disconnected - Resume reconnects"));
        Assert.True(Shows(w, "The lab pool is closed for maintenance until 18:00."));
        // The lab tile is outside its window in the data, so its Open button is disabled.
        Assert.False(Tile(w, "Lab desktop").OfType<Button>().Last().IsEnabled);
        w = await SignedIn("dave", "dave-pw");
        Assert.True(Shows(w, "No desktops or apps are assigned to you yet - ask your IT department."));
    }

    [AvaloniaFact]
    public async Task Launch_WaitsForThePool_ThenStartsFreeRdpWithThePasswordOnStdin()
    {
        var w = await SignedIn("alice", "alice-pw");
        // The gateway answers wait until the tile's prepareSec has passed since this user's first
        // launch of it, and the window retries on its own. That start time is kept for the life of
        // the gateway.
        await Click(Tile(w, "Linux desktop").OfType<Button>().Last(), () => Shows(w, "Linux desktop is being prepared... (1)"));
        await Until(() => Shows(w, "Password for Linux desktop"));
        Box(w, "Password").Text = "s3cret";
        await Click(w, "Connect", () => File.Exists(Rdp("done")) && Shows(w, "Opened in FreeRDP."));
        var args = File.ReadAllLines(Rdp("args"));
        // FreeRDP gets the path of the .rdp file in a temporary folder, then the user and
        // /from-stdin:force, but never the password.
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "TRINITY-Receiver"), args[0]);
        Assert.EndsWith("Linux desktop.rdp", args[0]);
        Assert.Equal(new[] { "/u:alice", "/from-stdin:force" }, args.Skip(1));
        // The typed password reaches FreeRDP on standard input, followed by a newline.
        Assert.Equal("s3cret\n", File.ReadAllText(Rdp("stdin")));
        Assert.Contains("username:s:alice", File.ReadAllText(Rdp("file")));
        // The launch marks the gateway session running, and the window's refresh shows it on the
        // tile.
        await Until(() => Tile(w, "Linux desktop").OfType<TextBlock>().Any(t => t.Text == "Running"));
        Assert.True(Shows(w, "Opened in FreeRDP."));   // the refresh after a launch keeps its status
    }

    [AvaloniaFact]
    public async Task Launch_CancelledAtThePasswordPrompt_StartsNothing()
    {
        var w = await SignedIn("alice", "alice-pw");
        await Click(Tile(w, "Calculator").OfType<Button>().Last(), () => Shows(w, "Password for Calculator"));
        await Click(w, "Cancel", () => Shows(w, "Cancelled."));
        // Start's Fresh deleted any earlier args file, so its absence shows that FreeRDP never
        // ran.
        Assert.False(File.Exists(Rdp("args")));
    }

    [AvaloniaFact]
    public async Task OpenInTheBrowser_OpensTheTileInThePortal()
    {
        var w = await SignedIn("alice", "alice-pw");
        await Click(Tile(w, "CAD workstation").OfType<Button>().Single(), () => File.Exists(Browser));
        // The tile is opened in the portal with #open= and its key.
        Assert.Equal(Base + "#open=cad", File.ReadAllText(Browser).Trim());
    }

    [AvaloniaFact]
    public async Task WebPortal_OpensBase()
    {
        var w = await SignedIn("alice", "alice-pw");
        await Click(w, "Web portal", () => File.Exists(Browser));
        Assert.Equal(Base, File.ReadAllText(Browser).Trim());
    }

    [AvaloniaFact]
    public async Task Slow_ShowsTheChecks_AndOpensOneTicket()
    {
        var w = await SignedIn("alice", "alice-pw");
        await Click(w, "My desktop is slow", () => Shows(w, "Attention - Pool: 1 not available now.  The lab pool is closed"));
        Box(w, "What is slow? (optional, sent with the ticket)").Text = "typing lags";
        // The note typed above is sent with the ticket, and the gateway keeps one open ticket per
        // user.
        await Click(w, "Open a ticket", () => Shows(w, " is open - IT will contact you."));
        Assert.False(Buttons(w, "Open a ticket").Single().IsEnabled);
        await Click(w, "Back", () => Shows(w, "Windows 11 desktop"));
        await Click(w, "My desktop is slow", () => Buttons(w, "Open a ticket").Count == 1);
        // The button is enabled again on a new visit, but the gateway refuses a second ticket
        // because alice's first one is still recorded.
        await Click(w, "Open a ticket", () => Shows(w, "You already have ticket"));
        var events = await Events("alice", "alice-pw");
        Assert.Contains(events, e => e.StartsWith("Opened ticket") && e.EndsWith(": typing lags"));
    }

    [AvaloniaFact]
    public async Task About_NamesVersionGatewayAndClient()
    {
        var w = await SignedIn("alice", "alice-pw");
        await Click(w, "About");
        Assert.True(Shows(w, "TRINITY Receiver 1.1.1 - gateway " + Base + ". Sessions open in FreeRDP"));
    }

    [AvaloniaFact]
    public async Task SignOut_EndsTheSession_AndClosingSignsOutToo()
    {
        var w = await SignedIn("dave", "dave-pw");
        await Click(w, "Sign out", () => Shows(w, "use your company account"));
        await SignIn(w, "dave", "dave-pw");
        await Until(() => Shows(w, "No desktops"));
        w.Close();
        var events = await Events("dave", "dave-pw");
        // Trace: SignedIn gives Signed in, the Sign out button gives Signed out, the second SignIn
        // gives Signed in, Close gives Signed out, and Events' own login gives the last Signed in.
        Assert.Equal(new[] { "Signed in", "Signed out", "Signed in", "Signed out", "Signed in" }, events.TakeLast(5));
    }

    [AvaloniaFact]
    public async Task ExpiredSignIn_GoesBackToTheSignInForm()
    {
        // A gateway of its own with a 2-second idle limit. The 3-second pause lets the gateway
        // drop the session, so Refresh gets a 401.
        var gateway = new Gateway(idleSec: 2);
        var w = await Start(gateway.Url);
        await SignIn(w, "dave", "dave-pw");
        await Until(() => Shows(w, "No desktops"));
        await Task.Delay(3000);
        await Click(w, "Refresh", () => Shows(w, "Your sign-in has expired - sign in again."));
        Assert.True(Shows(w, "use your company account"));
    }

    [AvaloniaFact]
    public async Task Kiosk_FullScreen_NoWayOut_AndSignsOutWhenTheSessionEnds()
    {
        var w = await Start(Shared.Url, kiosk: true);
        Assert.Equal(WindowState.FullScreen, w.WindowState);
        Assert.Empty(Buttons(w, "Change gateway"));
        await SignIn(w, "alice", "alice-pw");
        await Until(() => Shows(w, "Windows 11 desktop"));
        Assert.Empty(Buttons(w, "Web portal"));
        w.Close();
        // In kiosk mode Close does not close the window, but the session is still signed out.
        Assert.True(w.IsVisible);
        await Click(Tile(w, "Windows 11 desktop").OfType<Button>().Last(), () => Shows(w, "Password for"));
        Box(w, "Password").Text = "pw";
        Enter(Box(w, "Password"));
        // The FreeRDP double exits as soon as it has read standard input, so the window sees the
        // session end and in kiosk mode signs out.
        await Until(() => Shows(w, "The session has ended - sign in again."));
        // /f is FreeRDP's full-screen option.
        Assert.Contains("/f", File.ReadAllLines(Rdp("args")));
    }

    [Fact]
    public async Task LibraryCalls_FavoriteEventsCookiesOrigin()
    {
        // A plain Fact with no window, calling the library directly.
        using var gw = new GatewayClient(GatewayClient.Normalize(Shared.Url, out _));
        await gw.Login("dave", "dave-pw");
        Assert.Contains(gw.Cookies(), c => c.Name == "vdi_session");
        Assert.True(GatewayClient.OriginIs(Base + "api/tiles", gw.Origin));
        // https and http differ in scheme and default port, so the origin does not match.
        Assert.False(GatewayClient.OriginIs("https://127.0.0.1/vdi/", gw.Origin));
        // dave has no tiles, so the gateway's 404 text arrives as the exception message.
        var refused = await Assert.ThrowsAsync<GatewayException>(() => gw.SetFavorite("win11", true));
        Assert.Equal("This desktop or app is not assigned to you.", refused.Message);
        await gw.Logout();
        await gw.Login("alice", "alice-pw");
        await gw.SetFavorite("calc", true);
        var calc = Json.Arr(await gw.Tiles(), "items").Single(t => Json.Str(t, "key") == "calc");
        Assert.True(Json.Bool(calc, "fav"));
        Assert.NotEmpty(Json.Arr(await gw.Events(), "items"));
        await gw.Logout();
        // The gateway deletes the session cookie on logout, and the client's cookie store is empty
        // afterwards.
        Assert.Empty(gw.Cookies());
    }
}
