/*
 * Writes a gateway-supplied Remote Desktop file into a per-launch temp folder, starts the
 * platform's RDP client on it, then schedules deletion of the folder. Open checks the payload's
 * native section and filters the file name before writing anything. On Linux it picks a FreeRDP
 * binary with LinuxClient and, for non-SDL builds, hands over the one-shot StdinUser and
 * StdinPassword credential; NeedsPassword applies the same check so a caller can collect a
 * password first. Failures come back as user-facing strings and null means the client was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuadeNix;

public static class RdpLauncher
{
    /// Credential for the FreeRDP path (non-SDL builds take the password via redirected
    /// stdin; never on a command line or in the .rdp file).
    public static string? StdinUser, StdinPassword;

    /// <summary>
    /// Convenience overload that discards the started process.
    /// </summary>
    public static string? Open(JsonElement launch) => Open(launch, out _);

    /// Run an already-fetched launch payload with the platform's Remote Desktop client:
    /// mstsc on Windows, Microsoft's app on macOS, FreeRDP on Linux.
    public static string? Open(JsonElement launch, out Process? proc)
    {
        // Stays null on macOS, where only the open helper is started, and on every error return.
        proc = null;
        var nat = DorroBex.Json.Obj(launch, "native");
        string kind = DorroBex.Json.Str(nat, "kind", "");
        string content = DorroBex.Json.Str(nat, "content", "");
        string name = DorroBex.Json.Str(nat, "fileName", "desktop.rdp");
        if (kind != "rdp" || content.Length == 0)
            return "The gateway did not return a Remote Desktop file for this resource.";
        // Trace: "../evil\x.rdp" loses the slashes to become "..evilx.rdp", which starts with a
        // dot and so falls back to desktop.rdp; "My Desk.RDP" is kept because the extension check
        // ignores case.
        name = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_').ToArray()).Trim();
        if (name.Length == 0 || name.StartsWith(".") || !name.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase)) name = "desktop.rdp";

        // The connection file stays until the client has picked it up — launching
        // is usually asynchronous.
        string dir = Path.Combine(Path.GetTempPath(), "TRINITY-Receiver", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only access (0700) on the folder; if setting it fails the launch continues.
            try { File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }
        }
        string file = Path.Combine(dir, name);
        File.WriteAllText(file, content);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                string mstsc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
                // The full System32 path is preferred; otherwise the name is resolved through
                // PATH.
                proc = Process.Start(new ProcessStartInfo(File.Exists(mstsc) ? mstsc : "mstsc.exe")
                { UseShellExecute = false, ArgumentList = { file } });
            }
            else if (OperatingSystem.IsMacOS())
            {
                string? app = MacRdpApp();
                if (app == null)
                {
                    // Nothing was launched, so the folder is deleted at once.
                    Cleanup(dir, 0);
                    return "Install \"Windows App\" from the Mac App Store (Microsoft's Remote Desktop client) and try again.";
                }
                Process.Start(new ProcessStartInfo("/usr/bin/open")
                { UseShellExecute = false, ArgumentList = { "-a", app, file } });
            }
            else
            {
                string cl = LinuxClient();
                // SDL builds are never given the stdin credential or the /u: argument.
                bool sdl = cl.StartsWith("sdl-");
                var psi = new ProcessStartInfo(cl) { UseShellExecute = false };
                psi.ArgumentList.Add(file);
                // In kiosk mode the FreeRDP /f flag starts the session full screen.
                if (Config.Kiosk) psi.ArgumentList.Add("/f");
                // The password is taken and the field cleared before the process starts, so it is
                // used for at most one launch even if starting fails.
                string? pw = StdinPassword; StdinPassword = null;
                if (!sdl && pw != null)
                {
                    if (!string.IsNullOrEmpty(StdinUser)) psi.ArgumentList.Add("/u:" + StdinUser);
                    // Asks FreeRDP to read the credential from standard input instead of the
                    // command line.
                    psi.ArgumentList.Add("/from-stdin:force");
                    psi.RedirectStandardInput = true;
                }
                proc = Process.Start(psi);
                if (psi.RedirectStandardInput && proc != null)
                {
                    proc.StandardInput.WriteLine(pw);
                    // Closing stdin after the single line marks the end of the input for the
                    // client.
                    proc.StandardInput.Close();
                }
                pw = null;
            }
        }
        catch (Exception ex)
        {
            Cleanup(dir, 0);
            return "The Remote Desktop client could not be started: " + ex.Message;
        }
        // Sixty seconds gives the asynchronously started client time to read the file before the
        // folder goes.
        Cleanup(dir, 60);
        return null;
    }

    /// The FreeRDP client this machine has, preferring the SDL3 build, then
    /// xfreerdp3, then xfreerdp. Returns the command name.
    public static string LinuxClient()
    {
        // Checks /usr/bin before /usr/local/bin; if no build is found there, the bare xfreerdp
        // name is left for PATH lookup.
        foreach (string p in new[] { "/usr/bin/" , "/usr/local/bin/" })
            if (File.Exists(p + "sdl-freerdp3")) return "sdl-freerdp3";
        foreach (string p in new[] { "/usr/bin/", "/usr/local/bin/" })
            if (File.Exists(p + "xfreerdp3")) return "xfreerdp3";
        return "xfreerdp";
    }

    /// <summary>
    /// True only on Linux without an SDL build, the case in which Open passes a password through
    /// stdin.
    /// </summary>
    public static bool NeedsPassword => !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !LinuxClient().StartsWith("sdl-");

    /// Microsoft's Remote Desktop app on macOS (Windows App or its predecessor),
    /// installed system-wide or per user.
    private static string? MacRdpApp()
    {
        // System-wide installs are checked before per-user ones, and Windows App before the older
        // app name.
        foreach (string p in new[] { "/Applications/Windows App.app", "/Applications/Microsoft Remote Desktop.app" })
            if (Directory.Exists(p)) return p;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (string p in new[] { "Applications/Windows App.app", "Applications/Microsoft Remote Desktop.app" })
            if (Directory.Exists(Path.Combine(home, p))) return Path.Combine(home, p);
        return null;
    }

    public static string ClientName => OperatingSystem.IsWindows() ? "Remote Desktop Connection" : OperatingSystem.IsMacOS() ? "Windows App" : "FreeRDP";

    /// <summary>
    /// Fire-and-forget: with afterSec 0 deletion starts immediately, and any deletion error is
    /// ignored.
    /// </summary>
    private static void Cleanup(string dir, int afterSec) => _ = Task.Run(async () =>
    {
        if (afterSec > 0) await Task.Delay(TimeSpan.FromSeconds(afterSec));
        try { Directory.Delete(dir, recursive: true); } catch { }
    });

    public static void OpenUrl(string url)
    {
        try
        {
            // Windows opens the URL through the shell; elsewhere it is passed as a single argument
            // to the system opener, and failures are ignored.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start(new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, ArgumentList = { url } });
            else
                Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { url } });
        }
        catch { }
    }
}
