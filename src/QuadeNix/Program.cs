/*
 * Starts the Avalonia desktop app: Main copies command-line switches into Config, then App applies
 * the Fluent theme and the shared name, and opens MainWindow once the framework is ready.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace QuadeNix;

public static class Program
{
    /// <summary>
    /// The loop stops one short of the end, so "--gateway" is only taken when a value follows it;
    /// if it is repeated, the last value wins.
    /// </summary>
    [System.STAThread]
    public static int Main(string[] args)
    {
        // `--gateway https://host/vdi` runs this build against that portal straight away.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--gateway") Config.CommandLineGateway = args[i + 1];
        if (args.Contains("--kiosk")) Config.CommandLineKiosk = true;
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Default;
        Name = DorroBex.AppInfo.Name;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
