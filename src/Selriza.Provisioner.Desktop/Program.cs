/*
 * Runs the desktop app: Velopack handles its startup work first, and then Avalonia starts the
 * window and event loop.
 */
using System;
using Avalonia;
using Velopack;

namespace Selriza.Provisioner.Desktop;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // This runs before any UI starts, so Velopack can handle its install and update hooks, and
        // these may end the process early.
        VelopackApp.Build().Run();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
                         .UsePlatformDetect()
                         .LogToTrace();
    }
}
