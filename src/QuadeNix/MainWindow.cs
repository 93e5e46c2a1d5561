/*
 * Builds the receiver's Avalonia window and drives a sign-in flow against a gateway. The flow runs
 * from an address screen, through password sign-in and an authenticator code or enrolment notice,
 * to a launcher of desktop and app tiles. Each screen replaces the content of one ContentControl,
 * and the shared _me reply, read by Route, decides which screen comes next. _gw holds the single
 * active gateway connection. Launching a tile asks the gateway again and again until the session
 * is ready, then hands the reply to RdpLauncher; in kiosk mode the window waits for that client
 * process to exit and then signs out. A status line at the bottom reports progress, and shows
 * errors in red.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorroBex;

namespace QuadeNix;

// The TRINITY Receiver window.
public sealed class MainWindow : Window
{
    /// <summary>
    /// The connection every screen uses after Connect. It stays null until a gateway first answers,
    /// and a new one replaces it only after that gateway has answered the current-user request.
    /// </summary>
    GatewayClient _gw;
    /// <summary>
    /// Last current-user reply from the gateway. Its "state" field picks the screen in Route, and
    /// its "user" field supplies the user name for clients that need a password.
    /// </summary>
    JsonElement _me;
    /// <summary>
    /// Raw tile list from the last successful LoadTiles. Render filters it and SignOut empties it.
    /// </summary>
    List<JsonElement> _items = new();

    /// <summary>
    /// True only while kiosk mode waits for a launched client process to exit, so the idle timer
    /// never signs out during a session.
    /// </summary>
    bool _inSession;
    bool _signedIn;          // true once Resources is shown; idle sign-out applies to it
    /// <summary>
    /// UTC time of the last pointer move or key press in kiosk mode. It is also reset when the
    /// launcher appears and when a kiosk session ends.
    /// </summary>
    DateTime _lastAct = DateTime.UtcNow;
    readonly ContentControl _view;
    readonly TextBlock _status;
    /// <summary>
    /// Created once and moved into each new launcher screen, so Render can fill it whether or not
    /// the launcher is on view.
    /// </summary>
    readonly WrapPanel _tiles;
    readonly TextBlock _note;

    public MainWindow()
    {
        Title = AppInfo.Name;
        Width = 880; Height = 620; MinWidth = 420; MinHeight = 420;

        // Holds the current screen; each Show method, AskPassword and SlowCheck swap its Content.
        _view = new ContentControl { };
        _status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        _tiles = new WrapPanel { };
        _note = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = .75 };

        var root = new DockPanel { Margin = new Avalonia.Thickness(24) };
        // the version sits to the right of the title, aligned to its bottom
        var head = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(0, 0, 0, 16),
        };
        head.Children.Add(new TextBlock { Text = AppInfo.Name, FontSize = 22, FontWeight = FontWeight.SemiBold });
        head.Children.Add(new TextBlock
        {
            Text = AppInfo.Version, Opacity = .6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 0, 3),
        });
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(_view);
        Content = root;

        // A configured gateway address connects at once; a blank or missing one shows the address
        // screen instead.
        Opened += async (_, _) =>
        {
            var g = Config.Gateway;
            if (string.IsNullOrWhiteSpace(g)) ShowGateway();
            else await Connect(g);
        };
        // Kiosk mode cancels every close request. Otherwise the close blocks for up to 3 seconds
        // while the gateway logout runs, and any failure is ignored so the window still closes.
        Closing += (_, e) =>
        {
            if (Config.Kiosk) { e.Cancel = true; return; }
            var gw = _gw;
            if (gw != null) { try { gw.Logout().Wait(3000); } catch { } }
        };

        if (Config.Kiosk)
        {
            WindowState = WindowState.FullScreen;
            CanResize = false;
            ShowInTaskbar = false;
            // The timer ticks every 30 seconds, so a sign-out can come up to 30 seconds after the
            // limit. For example, with KioskIdleMin 10 and the last input at 12:00, the first tick
            // at or after 12:10 signs out. It acts only while the launcher is signed in and no
            // session runs.
            var idle = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            idle.Tick += async (_, _) =>
            {
                if (_gw != null && !_inSession && (DateTime.UtcNow - _lastAct).TotalMinutes >= Config.KioskIdleMin
                    && _signedIn)
                    await SignOut("Signed out after " + Config.KioskIdleMin + " minutes without a session.");
            };
            idle.Start();
            // Tunnel routing sees input before child controls handle it, so moves and keys
            // anywhere in the window count as activity.
            AddHandler(PointerMovedEvent, (_, _) => _lastAct = DateTime.UtcNow, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(KeyDownEvent, (_, _) => _lastAct = DateTime.UtcNow, RoutingStrategies.Tunnel, handledEventsToo: false);
        }
    }

    /// <summary>
    /// A null text shows an empty line. err selects red; otherwise the colour returns to normal.
    /// </summary>
    void Status(string t, bool err = false)
    {
        _status.Text = t ?? "";
        // Clearing the local foreground falls back to the inherited colour, which clears the error
        // red (a null brush would draw nothing).
        if (err) _status.Foreground = Avalonia.Media.Brushes.IndianRed;
        else _status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Builds a wrapping text block: op is its opacity, and bold picks SemiBold.
    /// </summary>
    static TextBlock T(string s, double size = 14, bool bold = false, double op = 1) =>
        new() { Text = s, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Opacity = op, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>
    /// Buttons share a minimum width of 110; primary ones get the "accent" style class.
    /// </summary>
    static Button B(string s, bool primary = false)
    {
        var b = new Button { Content = s, MinWidth = 110, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        if (primary) b.Classes.Add("accent");
        return b;
    }

    /// <summary>
    /// A left-aligned vertical form capped at width w, 380 unless given.
    /// </summary>
    static StackPanel Form(double w = 380) => new()
    {
        Spacing = 10,
        MaxWidth = w,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
    };

    /// <summary>
    /// With err null, the status line is emptied and shown in the normal colour.
    /// </summary>
    void ShowGateway(string err = null)
    {
        var p = Form();
        p.Children.Add(T("Connect to your company", 18, true));
        p.Children.Add(T("Enter the address of the TRINITY VDI gateway your IT department gave you (for example vdi.company.com).", 13, false, .75));
        var box = new TextBox { Watermark = "vdi.company.com", Text = Config.Gateway ?? "" };
        var go = B("Connect", true);
        // The button and the Enter key both pass the raw text on; Connect normalizes it.
        go.Click += async (_, _) => await Connect(box.Text);
        box.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Connect(box.Text); };
        p.Children.Add(box);
        p.Children.Add(go);
        _view.Content = p;
        Status(err, err != null);
    }

    /// <summary>
    /// Normalize returns null with a reason when the address cannot be used, which reopens the
    /// address screen. The new client replaces _gw only after GetCurrentUser succeeds, so a failed
    /// attempt disposes the new client and leaves any earlier connection in place.
    /// </summary>
    async Task Connect(string addr)
    {
        var u = GatewayClient.Normalize(addr, out var why);
        if (u == null) { ShowGateway(why); return; }
        Status("Connecting to " + u.Host + "...");
        var g = new GatewayClient(u);
        try { _me = await g.GetCurrentUser(); }
        catch (GatewayException ex) { g.Dispose(); ShowGateway(ex.Message); return; }
        _gw?.Dispose();
        _gw = g;
        // The trimmed address as typed is saved, unless the configuration locks the gateway.
        if (!Config.GatewayLocked) Config.Gateway = addr.Trim();
        Status("");
        Route();
    }

    /// <summary>
    /// "ok" shows the launcher, "totp" the code screen and "enrol" the enrolment notice; any other
    /// state shows sign-in. msg reaches only the sign-in and code screens.
    /// </summary>
    void Route(string msg = null)
    {
        var st = Json.Str(_me, "state");
        // The tile load is not awaited; LoadTiles reports its own errors on the status line.
        if (st == "ok") { ShowResources(); LoadTiles(); return; }
        if (st == "totp") { ShowTotp(msg); return; }
        if (st == "enrol") { ShowEnrol(); return; }
        ShowLogin(msg);
    }

    void ShowLogin(string err)
    {
        var p = Form();
        p.Children.Add(T("Sign in", 18, true));
        p.Children.Add(T(_gw.Base.Host + " - use your company account.", 13, false, .75));
        // The user name field is prefilled with the last name that signed in successfully.
        var user = new TextBox { Watermark = "user name or user@company.com", Text = Config.LastUser };
        var pass = new TextBox { Watermark = "password", PasswordChar = '●', RevealPassword = false };
        var go = B("Sign in", true);
        Func<Task> run = async () =>
        {
            // The user name needs at least one non-space character. The password only has to be
            // non-empty and is sent untrimmed.
            if (user.Text == null || user.Text.Trim().Length == 0 || string.IsNullOrEmpty(pass.Text))
            { Status("Enter your user name and password.", true); return; }
            // The button stays disabled on success because Route replaces the whole screen; only a
            // failure re-enables it.
            go.IsEnabled = false;
            Status("Signing in...");
            try
            {
                await _gw.Login(user.Text.Trim(), pass.Text);
                // The password box is cleared after every attempt, whether it succeeds or fails.
                pass.Text = "";
                Config.LastUser = user.Text.Trim();
                _me = await _gw.GetCurrentUser();
                Status("");
                Route();
            }
            catch (GatewayException ex) { pass.Text = ""; Status(ex.Message, true); go.IsEnabled = true; }
        };
        go.Click += async (_, _) => await run();
        pass.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await run(); };
        p.Children.Add(user); p.Children.Add(pass); p.Children.Add(go);
        // The way back to the address screen is hidden when the gateway is locked or in kiosk
        // mode.
        if (!Config.GatewayLocked && !Config.Kiosk)
        {
            var back = new Button { Content = "Change gateway" };
            back.Classes.Add("link");
            back.Click += (_, _) => ShowGateway();
            p.Children.Add(back);
        }
        _view.Content = p;
        Status(err, err != null);
    }

    void ShowTotp(string err)
    {
        var p = Form();
        p.Children.Add(T("Authenticator code", 18, true));
        p.Children.Add(T("Enter the 6-digit code from your authenticator app (or a recovery code).", 13, false, .75));
        var code = new TextBox { Watermark = "123456" };
        var rem = new CheckBox { Content = "Remember this device" };
        var go = B("Verify", true);
        Func<Task> run = async () =>
        {
            var c = (code.Text ?? "").Trim();
            // An empty code is ignored without any message.
            if (c.Length == 0) return;
            go.IsEnabled = false;
            Status("Checking...");
            // IsChecked is nullable, so "remember" is sent as true only when the box is actually
            // ticked.
            try { await _gw.Totp(c, rem.IsChecked == true); _me = await _gw.GetCurrentUser(); Status(""); Route(); }
            catch (GatewayException ex) { code.Text = ""; Status(ex.Message, true); go.IsEnabled = true; }
        };
        go.Click += async (_, _) => await run();
        code.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await run(); };
        var other = new Button { Content = "Sign in as someone else" };
        other.Click += async (_, _) => await SignOut();
        p.Children.Add(code); p.Children.Add(rem); p.Children.Add(go); p.Children.Add(other);
        _view.Content = p;
        Status(err, err != null);
    }

    void ShowEnrol()
    {
        var p = Form(460);
        p.Children.Add(T("Set up your authenticator first", 18, true));
        p.Children.Add(T("Your account has no authenticator app yet. Set it up once on the web portal (QR code and recovery codes), then sign in here again.", 13, false, .75));
        var open = B("Open the web portal", true);
        // Opens the gateway's base address in the system browser.
        open.Click += (_, _) => RdpLauncher.OpenUrl(_gw.Base.ToString());
        var redo = B("I have set it up", false);
        // Signing out returns to sign-in, so the next sign-in fetches the account's new state.
        redo.Click += async (_, _) => await SignOut();
        p.Children.Add(open); p.Children.Add(redo);
        _view.Content = p;
    }

    async Task SignOut(string msg = null)
    {
        // After logout, the current user is fetched again so _me reflects the signed-out state. If
        // that fetch fails, the old _me stays.
        if (_gw != null) { await _gw.Logout(); try { _me = await _gw.GetCurrentUser(); } catch (GatewayException) { } }
        _items.Clear();
        // Clearing this flag stops the kiosk idle timer from acting until the launcher is shown
        // again.
        _signedIn = false;
        ShowLogin(msg);
    }

    // The launcher: one tile per desktop / app.
    void ShowResources()
    {
        // Builds a new launcher screen on each call: a button bar on top, the shared note at the
        // bottom and the shared tiles in a scroll viewer.
        var top = new DockPanel();
        var bar = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
        };
        bar.Children.Add(T("Your desktops and apps", 18, true));
        var refresh = new Button { Content = "Refresh" };
        refresh.Click += async (_, _) => await LoadTiles();
        // Setting these here starts the kiosk idle countdown from the moment the launcher appears.
        _signedIn = true;
        _lastAct = DateTime.UtcNow;
        // Kept in the bar but hidden in kiosk mode.
        var portal = new Button { Content = "Web portal", IsVisible = !Config.Kiosk };
        portal.Click += (_, _) => RdpLauncher.OpenUrl(_gw.Base.ToString());
        var about = new Button { Content = "About" };
        // The About text goes to the status line, not a dialog.
        about.Click += (_, _) => Status(
            AppInfo.Name + " " + AppInfo.Version + " - gateway " + _gw.Base + ". Sessions open in " + RdpLauncher.ClientName + " (Remote Desktop protocol); this app does not record them.");
        var so = new Button { Content = "Sign out" };
        so.Click += async (_, _) => await SignOut();
        var slow = new Button { Content = "My desktop is slow" };
        slow.Click += async (_, _) => await SlowCheck();
        AutomationProperties.SetHelpText(slow, "Checks your session, its machine and the pool, and can open a ticket for IT");
        bar.Children.Add(refresh);
        bar.Children.Add(portal);
        bar.Children.Add(slow);
        bar.Children.Add(about);
        bar.Children.Add(so);
        DockPanel.SetDock(bar, Dock.Top);
        top.Children.Add(bar);
        // The note and the tiles outlive each screen built here, so they leave the last one first.
        if (_note.Parent is Panel last) last.Children.Remove(_note);
        if (_tiles.Parent is ScrollViewer lastScroll) lastScroll.Content = null;
        DockPanel.SetDock(_note, Dock.Bottom);
        top.Children.Add(_note);
        top.Children.Add(new ScrollViewer { Content = _tiles });
        _view.Content = top;
    }

    /// <summary>
    /// Shows a password form in place of the current screen. It returns a task that completes with
    /// the typed text (possibly empty) on confirm, or with null on cancel.
    /// </summary>
    Task<string> AskPassword(string what)
    {
        var tcs = new TaskCompletionSource<string>();
        var old = _view.Content;
        var p = Form();
        p.Children.Add(T("Password for " + what, 18, true));
        p.Children.Add(T("Your company password signs you in to the desktop (FreeRDP).", 13, false, .75));
        var pb = new TextBox { PasswordChar = '*', Watermark = "Password" };
        AutomationProperties.SetName(pb, "Password");
        var go = B("Connect", true);
        var cancel = B("Cancel", false);
        // Every exit clears the box and restores the screen that was showing before. TrySetResult
        // makes a second click or Enter harmless.
        void Done(string v) { pb.Text = ""; _view.Content = old; tcs.TrySetResult(v); }
        go.Click += (_, _) => Done(pb.Text ?? "");
        cancel.Click += (_, _) => Done(null);
        pb.KeyDown += (_, e) => { if (e.Key == Key.Enter) Done(pb.Text ?? ""); };
        p.Children.Add(pb);
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(go); row.Children.Add(cancel);
        p.Children.Add(row);
        _view.Content = p;
        // Focus goes to the box so the user can type straight away.
        pb.Focus();
        return tcs.Task;
    }

    /// <summary>
    /// The first call only diagnoses. "Open a ticket" calls this again with ticket true and the
    /// note, and rebuilds the page from the new reply.
    /// </summary>
    async Task SlowCheck(bool ticket = false, string note = null)
    {
        Status(ticket ? "Opening a ticket..." : "Checking your session...");
        try
        {
            var s = await _gw.Slow(ticket, note);
            var p = new StackPanel { Spacing = 6, MaxWidth = 640 };
            p.Children.Add(T("My desktop is slow", 18, true));
            p.Children.Add(T(Json.Str(s, "summary"), 14));
            foreach (var c in Json.Arr(s, "checks"))
            {
                var lvl = Json.Str(c, "state");
                // Maps "ok" to OK, "warn" to Attention and "bad" to Problem; any other state reads
                // Not measured. Only "bad" lines are bold.
                var mark = lvl == "ok" ? "OK" : lvl == "warn" ? "Attention" : lvl == "bad" ? "Problem" : "Not measured";
                p.Children.Add(T(mark + " - " + Json.Str(c, "label") + ": " + Json.Str(c, "detail")
                    + (Json.Str(c, "hint").Length > 0 ? "  " + Json.Str(c, "hint") : ""), 13, lvl == "bad"));
            }
            if (Json.Str(s, "ticket").Length > 0)
                p.Children.Add(T("Ticket " + Json.Str(s, "ticket") + " is open - IT will contact you.", 14, true));
            if (Json.Str(s, "ticketError").Length > 0)
                p.Children.Add(T(Json.Str(s, "ticketError"), 13, false, .85));
            var noteBox = new TextBox { Watermark = "What is slow? (optional, sent with the ticket)", AcceptsReturn = true, Height = 70, MaxLength = 1000 };
            AutomationProperties.SetName(noteBox, "What is slow");
            var open = B("Open a ticket", true);
            // Once the reply carries a ticket id, the button is disabled so the page cannot open a
            // second ticket.
            open.IsEnabled = Json.Str(s, "ticket").Length == 0;
            open.Click += async (_, _) => await SlowCheck(ticket: true, note: noteBox.Text);
            var back = B("Back", false);
            // Back rebuilds the launcher and reloads the tiles, because this page replaced the
            // launcher.
            back.Click += async (_, _) => { ShowResources(); await LoadTiles(); };
            p.Children.Add(noteBox);
            p.Children.Add(open);
            p.Children.Add(back);
            _view.Content = new ScrollViewer { Content = p };
            Status("");
        }
        catch (GatewayException ex)
        {
            // An expired sign-in goes through Route with the _me already held, and no further
            // status is set.
            if (ex.Status == 401) { Route("Your sign-in has expired - sign in again."); return; }
            Status(ex.Message, true);
        }
    }

    // quiet: a refresh behind another action, whose message (or sign-out) it leaves standing.
    async Task LoadTiles(bool quiet = false)
    {
        // Nothing loads before a gateway has connected.
        if (_gw == null) return;
        try
        {
            var d = await _gw.Tiles();
            // The list is replaced only when the request succeeds; a failure keeps the previous
            // tiles on screen.
            _items = Json.Arr(d, "items").ToList();
            Render();
            if (!quiet) Status("");
        }
        catch (GatewayException ex)
        {
            // A quiet refresh swallows every error, including an expired sign-in.
            if (quiet) return;
            if (ex.Status == 401)
            {
                // _me is fetched again so Route chooses the screen from the gateway's current
                // state. If that fetch fails, the old _me is used.
                try { _me = await _gw.GetCurrentUser(); } catch (GatewayException) { }
                Route("Your sign-in has expired - sign in again.");
                return;
            }
            Status(ex.Message, true);
        }
    }

    void Render()
    {
        _tiles.Children.Clear();
        // Only items this app can open, natively or in the browser, get a tile; the rest are
        // counted for the note. For example, 5 items with 3 shown give "2 recorded desktops / apps
        // ...", and 1 skipped uses the singular.
        var shown = _items.Where(x => Tiles.Native(x) || Tiles.Accel(x)).ToList();
        var skipped = _items.Count - shown.Count;
        foreach (var it in shown) _tiles.Children.Add(Tile(it));
        // The empty message tells an account with nothing assigned apart from one whose items are
        // all skipped.
        if (shown.Count == 0)
            _tiles.Children.Add(T(_items.Count == 0
                ? "No desktops or apps are assigned to you yet - ask your IT department."
                : "None of your desktops can be opened in this app.", 14, false, .75));
        _note.Text = skipped > 0
            ? skipped + " recorded desktop" + (skipped == 1 ? "" : "s") + " / app" + (skipped == 1 ? "" : "s")
              + " open only in the web portal (Web portal button): recorded sessions always run in the browser."
            : "";
    }

    Control Tile(JsonElement it)
    {
        var sess = Json.Obj(it, "session");
        // A tile counts as connected only when its "session" value is a JSON object.
        var connected = sess.ValueKind == JsonValueKind.Object;
        // A missing "inWindow" means the item can be opened; when present, its boolean value
        // decides.
        var open = !Json.Has(it, "inWindow") || Json.Bool(it, "inWindow");
        var panel = new StackPanel { Spacing = 4, Width = 220 };
        panel.Children.Add(T(Json.Str(it, "name"), 15, true));
        panel.Children.Add(T((Json.Str(it, "kind") == "app" ? "App" : "Desktop")
            + (Json.Str(it, "osLabel").Length > 0 ? " - " + Json.Str(it, "osLabel") : ""), 12, false, .7));
        if (connected)
            panel.Children.Add(T(Json.Str(sess, "state") == "disconnected" ? "Disconnected - Resume reconnects" : "Running", 12, false, .85));
        if (!open)
            panel.Children.Add(T(Json.Str(it, "why").Length > 0 ? Json.Str(it, "why") : "Not available now", 12, false, .7));
        if (Tiles.Accel(it))
        {
            // accelerated display runs in the browser
            var ob = B("Open in the browser", true);
            ob.IsEnabled = open;
            // The trailing slash is trimmed so one slash comes before "#open=", and the key is
            // percent-escaped, for example "a b" becomes "a%20b".
            ob.Click += (_, _) => RdpLauncher.OpenUrl(
                _gw.Base.ToString().TrimEnd('/') + "/#open=" + Uri.EscapeDataString(Json.Str(it, "key")));
            panel.Children.Add(ob);
            panel.Children.Add(T("Accelerated display - runs in the browser", 11, false, .7));
            // A browser-only tile ends here without a Remote Desktop button.
            if (!Tiles.Native(it))
            { return new Border { Child = panel, Padding = new Avalonia.Thickness(14), Margin = new Avalonia.Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Avalonia.Thickness(1), BorderBrush = Avalonia.Media.Brushes.Gray }; }
        }
        // Reads "Resume" when connected, otherwise "Open", with " with Remote Desktop" added when
        // the item is also accelerated. It is the primary button only when there is no browser
        // button.
        var btn = B(connected ? "Resume" : "Open" + (Tiles.Accel(it) ? " with Remote Desktop" : ""), !Tiles.Accel(it));
        btn.IsEnabled = open;
        btn.Click += async (_, _) => await Launch(it, btn);
        panel.Children.Add(btn);
        return new Border { Child = panel, Padding = new Avalonia.Thickness(14), Margin = new Avalonia.Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Avalonia.Thickness(1), BorderBrush = Avalonia.Media.Brushes.Gray };
    }

    // Launch: the gateway prepares the session, then the client opens it.
    // Kiosk = one session, then back to sign-in.
    async Task Launch(JsonElement it, Button btn)
    {
        // The button stays disabled for the whole launch; the finally block re-enables it on every
        // path.
        btn.IsEnabled = false;
        Status("Preparing " + Json.Str(it, "name") + "...");
        try
        {
            // Up to 60 launch requests are made. Each "wait" reply shows its message with the
            // attempt count, then waits retryAfterSec seconds (5 if absent, at least 2; 1 becomes
            // 2). If all 60 say wait, the loop ends with the last wait message still shown.
            for (var tries = 1; tries <= 60; tries++)
            {
                var body = new Dictionary<string, object>
                {
                    { "poolId", Json.Str(it, "poolId") }, { "appId", Json.Str(it, "appId") },
                    { "ack", false }, { "kbd", "" }, { "client", "rdp" }, { "net", "" },
                };
                var r = await _gw.Launch(body);
                if (Json.Bool(r, "wait"))
                {
                    Status(Json.Str(r, "message", "Your desktop is being prepared...") + " (" + tries + ")");
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, Json.ReadInt(r, "retryAfterSec", 5))));
                    continue;
                }
                Process proc;
                // Clients that take credentials on standard input ask for the password only once
                // the gateway is ready. Cancelling ends the launch, and the finally block still
                // runs.
                if (RdpLauncher.NeedsPassword)
                {
                    var p = await AskPassword(Json.Str(it, "name"));
                    if (p == null) { Status("Cancelled."); return; }
                    RdpLauncher.StdinUser = Json.Str(_me, "user");
                    RdpLauncher.StdinPassword = p;
                }
                // Open returns error text or null, and gives back the started process.
                var err = RdpLauncher.Open(r, out proc);
                Status(err ?? ("Opened in " + RdpLauncher.ClientName + (RdpLauncher.NeedsPassword ? "." : " - sign in there with your company account.")), err != null);
                // Outside kiosk mode, or after an error or without a process, the launch ends
                // after one open.
                if (err != null || !Config.Kiosk || proc == null) break;
                _inSession = true;
                // Waiting on a pool thread keeps the window responsive. Any exception from the
                // wait is ignored, so sign-out still follows.
                await Task.Run(() => { try { proc.WaitForExit(); } catch { } });
                _inSession = false;
                _lastAct = DateTime.UtcNow;
                // In kiosk mode each session is followed by a sign-out, giving one session per
                // sign-in.
                await SignOut("The session has ended - sign in again.");
                return;
            }
        }
        catch (GatewayException ex)
        {
            // An expired sign-in returns to the screen Route picks, with an expiry message.
            if (ex.Status == 401) { Route("Your sign-in has expired - sign in again."); return; }
            Status(ex.Message, true);
        }
        finally
        {
            btn.IsEnabled = true;
            // The refresh is not awaited; it picks up the new session state on the tiles, for
            // example showing Resume, and keeps the launch's status line.
            _ = LoadTiles(quiet: true);      // refresh tiles
        }
    }
}
