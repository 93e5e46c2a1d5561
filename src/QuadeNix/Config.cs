/*
 * Resolves the receiver's gateway URL and kiosk settings from machine policy (HKLM registry keys
 * on Windows, a gateway.json file elsewhere), the command line and a per-user settings.json, and
 * writes per-user values back to that file. Machine is re-read on every property get, and it fills
 * the kiosk fields as a side effect, so Kiosk and KioskIdleMin call it before reading them. User
 * settings are a flat string-to-string JSON object that ReadUser loads whole and WriteUser
 * rewrites whole with one key changed. Read and write errors are swallowed, giving defaults or no
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuadeNix;

/// Resolution order: a locked machine policy (HKLM / gateway.json) wins; then
/// --gateway from the command line; then the per-user settings file; then an
/// unlocked machine value. Kiosk mode comes from --kiosk or the machine policy.
public static class Config
{
    /// <summary>
    /// Gateway uses this only when the machine value is not locked; null, empty or whitespace
    /// counts as unset.
    /// </summary>
    public static string? CommandLineGateway;
    public static bool CommandLineKiosk;
    private static bool _kioskPol;

    public static bool Kiosk
    {
        get
        {
            // Called only to refresh _kioskPol from policy; the returned gateway value is
            // discarded.
            Machine(out _);
            return CommandLineKiosk || _kioskPol;
        }
    }

    // 1..240 with five-minute default.
    public static int KioskIdleMin
    {
        // Clamp trace: a policy value of 0 gives 1, 500 gives 240, and -3 gives 1.
        get { Machine(out _); return Math.Max(1, Math.Min(240, _kioskIdle)); }
    }
    /// <summary>
    /// Assigned only when policy supplies KioskIdleMin, so a later read without that value keeps
    /// the previous number rather than going back to 5.
    /// </summary>
    private static int _kioskIdle = 5;

    private static string UserDir
    {
        get
        {
            string baseDir = OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "TRINITY Receiver")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TRINITY", "Receiver");
            // The directory (and a missing config folder above it, which would otherwise give a
            // path relative to the working directory) is created on every read, so callers can
            // write settings.json without checking that it exists.
            Directory.CreateDirectory(baseDir);
            // One-time carry-over of settings stored under the pre-rename MWSMON Receiver
            // name, so a binary upgrade doesn't drop the gateway URL / last user.
            try
            {
                string legacy = OperatingSystem.IsMacOS()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "MWSMON Receiver", "settings.json")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MWSMON", "Receiver", "settings.json");
                string cur = Path.Combine(baseDir, "settings.json");
                // File.Copy runs only when no current file exists, so existing settings are never
                // replaced; any failure is ignored and the directory is still returned.
                if (!File.Exists(cur) && File.Exists(legacy)) File.Copy(legacy, cur);
            }
            catch { }
            return baseDir;
        }
    }

    private static Dictionary<string, string> ReadUser()
    {
        // A missing file, malformed JSON, a JSON null or a non-string value all end in an empty
        // dictionary.
        try { string f = Path.Combine(UserDir, "settings.json"); if (File.Exists(f)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)) ?? new(); } catch { }
        return new();
    }

    private static void WriteUser(string k, string v)
    {
        try
        {
            // Read-modify-write keeps the other keys; a null value is stored as an empty string.
            var d = ReadUser(); d[k] = v ?? "";
            File.WriteAllText(Path.Combine(UserDir, "settings.json"), JsonSerializer.Serialize(d));
        }
        catch { }
    }

    private static string? Machine(out bool locked)
    {
        // Reset first so every return path, including a caught exception, reports unlocked unless
        // policy set it.
        locked = false;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using Microsoft.Win32.RegistryKey? k =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\TRINITY\Receiver")
                    ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\MWSMON\Receiver");
                string? u = k?.GetValue("GatewayUrl") as string;
                // Only a DWORD of exactly 1 locks; a string value does not match the int pattern.
                if (k?.GetValue("LockGateway") is int l && l == 1) locked = true;
                // Overwritten on every read, so removing the policy value or key turns kiosk mode
                // off.
                _kioskPol = k?.GetValue("KioskMode") is int km && km == 1;
                if (k?.GetValue("KioskIdleMin") is int ki) _kioskIdle = ki;
                // A policy URL wins over the non-policy key below; the lock flag is read only from
                // the policy key.
                if (!string.IsNullOrWhiteSpace(u)) return u.Trim();
                using Microsoft.Win32.RegistryKey? h = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TRINITY\Receiver")
                    ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MWSMON\Receiver");
                var hu = h?.GetValue("GatewayUrl") as string;
                if (!string.IsNullOrWhiteSpace(hu)) return hu.Trim();
            }
            catch { }
        }
        else
        {
            try
            {
                // The legacy path is tried only when the current file is absent.
                string f = OperatingSystem.IsMacOS() ? "/Library/Application Support/TRINITY Receiver/gateway.json" : "/etc/trinity-receiver/gateway.json";
                if (!File.Exists(f))
                {
                    string legacy = OperatingSystem.IsMacOS() ? "/Library/Application Support/MWSMON Receiver/gateway.json" : "/etc/mwsmon-receiver/gateway.json";
                    if (File.Exists(legacy)) f = legacy;
                }
                if (File.Exists(f))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    // Only a JSON true counts; a string "true" or 1 leaves the lock off.
                    if (doc.RootElement.TryGetProperty("lock", out var l) && l.ValueKind == JsonValueKind.True) locked = true;
                    _kioskPol = doc.RootElement.TryGetProperty("kiosk", out var km) && km.ValueKind == JsonValueKind.True;
                    if (doc.RootElement.TryGetProperty("kioskIdleMin", out var ki) && ki.ValueKind == JsonValueKind.Number) _kioskIdle = ki.GetInt32();
                    if (doc.RootElement.TryGetProperty("gatewayUrl", out var u) && u.ValueKind == JsonValueKind.String && u.GetString()!.Trim().Length > 0)
                        return u.GetString()!.Trim();
                }
            }
            catch { }
        }
        // Reached when no source has a non-blank URL or when reading failed.
        return null;
    }

    public static bool GatewayLocked
    {
        get
        {
            string? machine = Machine(out bool locked);
            // A lock flag without a machine URL does not lock.
            return locked && machine != null;
        }
    }

    public static string Gateway
    {
        get
        {
            string? machine = Machine(out bool locked);
            // Trace: lock=1 with URL A gives A even if --gateway B was passed; without the lock, B
            // wins.
            if (locked && machine != null) return machine;
            if (!string.IsNullOrWhiteSpace(CommandLineGateway)) return CommandLineGateway;
            string path = Path.Combine(UserDir, "settings.json");
            if (File.Exists(path))
            {
                try
                {
                    var v = ReadUser();
                    if (v.TryGetValue("gatewayUrl", out var g) && !string.IsNullOrWhiteSpace(g)) return g;
                }
                catch { }
            }
            // Falls back to the unlocked machine value when neither the command line nor the user
            // file has one.
            return machine!;
        }
        // Writes only the user file; a locked machine URL still takes precedence on the next read.
        set { WriteUser("gatewayUrl", value); }
    }

    public static string LastUser
    {
        // A missing key, like an unreadable file, gives an empty string.
        get { var v = ReadUser(); return v.TryGetValue("lastUser", out var u) ? u : ""; }
        set { WriteUser("lastUser", value); }
    }
}
