/*
 * Sets up the headless Avalonia app for the tests, and before any test runs puts shell-script
 * doubles for xfreerdp and xdg-open in a temporary folder first on PATH, so a launch leaves files
 * the tests can read. H resets per-test state in Fresh and opens a MainWindow in Start, waiting
 * until the window has left its first screen. Texts, Buttons, Box and Tile find controls by
 * visible text or watermark, and Click and Until drive them. Gateway runs the gateway build on a
 * free loopback port and returns only once it answers; Shared starts one such process and reuses
 * it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using QuadeNix;

[assembly: AvaloniaTestApplication(typeof(QuadeNix.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Config's command-line values are static and the window tests share the machine's PATH and
// config folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeNix.Tests;

public static class TestApp
{
    /// <summary>
    /// The headless platform renders without a display, so the window tests run on a machine with
    /// no screen.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// Doubles for FreeRDP and the browser first on PATH, a config folder per test, the gateway
/// stand-in from stubs/gateway, and ways to drive the window.
public static class H
{
    /// <summary>
    /// Static readonly, so the folder is made once per test run, and every double and recording
    /// lives in it.
    /// </summary>
    public static readonly string Bin = Directory.CreateTempSubdirectory("receiver-bin").FullName;
    public static string Rdp(string what) => Path.Combine(Bin, "rdp-" + what);
    public static string Browser => Path.Combine(Bin, "browser");

    [ModuleInitializer]
    internal static void Init()
    {
        // FreeRDP double: records its arguments, the .rdp file and standard input.
        Script("xfreerdp", "printf '%s\\n' \"$@\" > \"$d/rdp-args\"; cp \"$1\" \"$d/rdp-file\"; cat > \"$d/rdp-stdin\"; touch \"$d/rdp-done\"");
        // Appends rather than overwrites, and tests wait for the file to exist before reading the
        // URL.
        Script("xdg-open", "printf '%s\\n' \"$1\" >> \"$d/browser\"");
        // Prepending makes these doubles win over any real xfreerdp or xdg-open on the machine.
        Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Runs here too, so even the first test starts with its own config folder and no old
        // recordings.
        Fresh();
    }

    static void Script(string name, string body)
    {
        string f = Path.Combine(Bin, name);
        // d is the script's own folder, which is Bin, so the recordings land where Rdp() and
        // Browser point.
        File.WriteAllText(f, "#!/bin/sh\nd=$(dirname \"$0\")\n" + body + "\n");
        // 0b111_101_101 is rwxr-xr-x: the owner can write and everyone can run the script.
        File.SetUnixFileMode(f, (UnixFileMode)0b111_101_101);
    }

    /// A new user config folder, no command-line values and no recorded launches.
    public static string Fresh()
    {
        string cfg = Directory.CreateTempSubdirectory("receiver-cfg").FullName;
        // Code that finds its settings through XDG_CONFIG_HOME now sees a new empty folder for
        // each test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg);
        Config.CommandLineGateway = null;
        Config.CommandLineKiosk = false;
        // File.Delete does not throw for a missing file. Clearing the recordings means a
        // File.Exists wait only succeeds on this test's launch.
        foreach (var f in new[] { Rdp("args"), Rdp("file"), Rdp("stdin"), Rdp("done"), Browser }) File.Delete(f);
        return cfg;
    }

    static Gateway? _shared;
    /// <summary>
    /// Started on first use with a 1800-second idle limit and kept for the whole run, so gateway
    /// state such as tickets and events carries across tests.
    /// </summary>
    public static Gateway Shared => _shared ??= new Gateway(1800);

    public static async Task<MainWindow> Start(string? gateway, bool kiosk = false, bool fresh = true)
    {
        if (fresh) Fresh();
        Config.CommandLineGateway = gateway;
        Config.CommandLineKiosk = kiosk;
        var w = new MainWindow();
        w.Show();
        // Waits until some non-empty text other than the title and version is shown and no
        // "Connecting" text remains, i.e. the window has reached its gateway or sign-in screen.
        await Until(() => Texts(w).Any(t => t.Length > 0 && t != "TRINITY Receiver" && t != "1.1.1") && !Texts(w).Any(t => t.StartsWith("Connecting")));
        return w;
    }

    public static async Task SignIn(MainWindow w, string user, string password)
    {
        Box(w, "user name or user@company.com").Text = user;
        Box(w, "password").Text = password;
        // Only waits for the busy text to go away; whether the sign-in worked is left to the
        // caller.
        await Click(w, "Sign in", then: () => !Texts(w).Contains("Signing in..."));
    }

    public static async Task Until(Func<bool> done, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            // Lists the texts of the window last read by Texts, so a timeout shows what was on
            // screen.
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("Screen: " + (_last == null ? "" : string.Join(" | ", Texts(_last))));
            await Task.Delay(20);
        }
    }

    static Window? _last;
    public static List<string> Texts(Window w)
    {
        _last = w;
        // Only text blocks that are effectively visible and have a foreground count.
        return w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Foreground != null).Select(t => t.Text ?? "").ToList();
    }

    public static bool Shows(Window w, string part) => Texts(w).Any(t => t.Contains(part));

    public static List<Button> Buttons(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == text && b.IsEffectivelyVisible).ToList();

    /// What the tile with that name holds; its last button is Open or Resume.
    public static List<Control> Tile(Window w, string name) =>
        w.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == name).GetLogicalParent()!
            .GetLogicalChildren().OfType<Control>().ToList();

    public static TextBox Box(Window w, string watermark) =>
        w.GetLogicalDescendants().OfType<TextBox>().Single(b => b.Watermark == watermark);

    /// Clicks the only visible button with that text (or the given one), then waits for the condition.
    public static Task Click(Window w, string text, Func<bool>? then = null) => Click(Buttons(w, text).Single(), then);

    public static async Task Click(Button b, Func<bool>? then = null)
    {
        // A disabled button fails the test instead of being clicked.
        Assert.True(b.IsEnabled, b.Content + " is disabled");
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (then != null) await Until(then);
    }

    /// <summary>
    /// Raises only a key-down for Enter, with no key-up or text input.
    /// </summary>
    public static void Enter(TextBox box) => box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
}

/// The gateway stand-in, started from its build output on a free loopback port.
public sealed class Gateway
{
    public readonly string Url;
    readonly Process _p;

    public Gateway(int idleSec)
    {
        // Port 0 lets the OS pick a free port. The listener is stopped again at once so the
        // gateway process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = "http://127.0.0.1:" + port;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);   // tests/QuadeNix.Tests/bin/<config>/net10.0
        // Five levels up from bin/<config>/<tfm>: tfm, config, bin, the test project and tests
        // lead to the repository root.
        string root = dir.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // Uses the same configuration and framework folder names as the test build, so the gateway
        // must be built the same way.
        string dll = Path.Combine(root, "stubs", "gateway", "bin", dir.Parent.Name, dir.Name, "Gateway.dll");
        _p = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", Url, "--sessionIdleSec", idleSec.ToString() },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Standard output is read and discarded, so the child never blocks on a full output pipe.
        _p.OutputDataReceived += (_, _) => { };
        _p.BeginOutputReadLine();
        // Kills the whole process tree when the test process exits, including gateways a test
        // starts for itself.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _p.Kill(true); } catch { } };
        using var http = new HttpClient();
        // Polls /me every 100 ms. The exception filter swallows failures only during the first
        // 30000 ms, after which the failure reaches the test.
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { http.GetStringAsync(Url + "/vdi/api/me").Wait(); return; }
            catch (Exception) when (sw.ElapsedMilliseconds < 30000) { }
        }
    }
}
