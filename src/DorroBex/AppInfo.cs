using System;

namespace DorroBex;

/// <summary>Small values shared by the program and the screens.</summary>
public static class AppInfo
{
    public const string Name = "TRINITY Receiver";   // shown to the user
    public const string Agent = "TRINITY-Receiver";  // HTTP User-Agent
    public const string Version = "1.1.1";

    /// <summary>
    /// Anything that is neither Windows nor macOS is reported as Linux, so other Unix systems show
    /// up as Linux too.
    /// </summary>
    public static string Platform => OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
}
