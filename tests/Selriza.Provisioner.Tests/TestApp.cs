using Avalonia;
using Avalonia.Headless;
using Selriza.Provisioner.Desktop;
using Selriza.Provisioner.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selriza.Provisioner.Tests;

/// <summary>
/// Runs the window tests headless, with a config and home folder of their own, so that no test
/// reads or writes the user's settings and nothing is reached outside this machine.
/// </summary>
public static class TestApp
{
    public static string ConfigRoot { get; } = Directory.CreateTempSubdirectory("selriza-config-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigRoot);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("selriza-home-").FullName);
        Environment.SetEnvironmentVariable("SELRIZA_PLATFORM_TOOLS_REPOSITORY", "http://127.0.0.1:9/");
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
