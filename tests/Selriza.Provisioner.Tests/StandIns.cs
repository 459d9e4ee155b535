/*
 * Scaffolding for the window tests. LearningHubStandIn runs a Python server script from
 * stubs/learninghub and learns its base URL from a ready file, and HubFixture shares one such
 * process across a test class. Workspace gives each window fresh temporary folders, sets
 * process-wide environment variables for config, data, adb, headset and the platform-tools
 * repository, and writes settings.json. Its static helpers pump the UI dispatcher, read named
 * controls and raise clicks. Because these environment variables are global, the tests rely on
 * DisableTestParallelization, which TestApp sets for the whole assembly.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Desktop;

namespace Selriza.Provisioner.Tests;

/// <summary>The Learning Hub stand-in from stubs/, started on a free port of this machine.</summary>
public sealed class LearningHubStandIn : IDisposable
{
    /// <summary>
    /// Passed to the server with --key, saved by Workspace, and entered by tests as the accepted
    /// key.
    /// </summary>
    public const string Key = "lhk_test_key";
    private readonly Process _process;

    public LearningHubStandIn(string extraArguments = "")
    {
        // The ready file sits in a new temporary directory, so no earlier run's file can be read.
        var ready = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ready.json");
        _process = Process.Start(new ProcessStartInfo(
            "python3",
            $"\"{Path.Combine(RepositoryRoot, "stubs", "learninghub", "server.py")}\" --key {Key} --ready-file \"{ready}\" {extraArguments}"))!;
        // Polls up to 300 × 100 ms, which is 30 s. If the file never appears, the loop simply ends
        // and ReadAllText below throws FileNotFoundException.
        for (var attempt = 0; attempt < 300 && !File.Exists(ready); attempt++)
        {
            Thread.Sleep(100);
        }

        // baseUrl from the ready file carries the port the server picked.
        BaseUrl = JsonDocument.Parse(File.ReadAllText(ready)).RootElement.GetProperty("baseUrl").GetString()!;
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Computed once, when the type initializes, by walking up from the test output folder.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Climbs parent folders until one holds Selriza.slnx. TrimEnd('/') stops GetDirectoryName from
    /// returning the same folder for a path that ends in a slash. If no folder up to the root holds
    /// the file, GetDirectoryName gives null and Path.Combine throws.
    /// </summary>
    private static string FindRoot(string start) =>
        File.Exists(Path.Combine(start, "Selriza.slnx")) ? start : FindRoot(Path.GetDirectoryName(start.TrimEnd('/'))!);

    public void Dispose()
    {
        // Stopped by SIGTERM, the stand-in removes the Platform Tools repository it made.
        Process.Start("kill", _process.Id.ToString())!.WaitForExit();
        // The kill command is awaited first; this then waits for the Python process itself to
        // exit.
        _process.WaitForExit();
    }
}

/// <summary>One Learning Hub stand-in shared by the tests of a class.</summary>
public sealed class HubFixture : IDisposable
{
    /// <summary>
    /// Started once per test class, when xUnit creates the fixture.
    /// </summary>
    public LearningHubStandIn Hub { get; } = new();
    public void Dispose() => Hub.Dispose();
}

/// <summary>
/// A config folder, download folder and headset folder of their own for one window, with the
/// settings file the app reads and the adb stand-in from stubs/ in front of the headset.
/// </summary>
public sealed class Workspace
{
    public const string SurgicalVr = "surgicalvr-1.8.2";
    public const string Selriza360 = "selriza360-2.4.0";

    /// <summary>
    /// Each id in selectedReleases becomes a releaseSelections entry marked selected. A null hub
    /// points every endpoint at the loopback fallback address.
    /// </summary>
    public Workspace(LearningHubStandIn? hub, bool saveKey = true, params string[] selectedReleases)
    {
        Config = Directory.CreateTempSubdirectory("selriza-config-").FullName;
        Downloads = Directory.CreateTempSubdirectory("selriza-downloads-").FullName;
        Headset = Directory.CreateTempSubdirectory("selriza-headset-").FullName;
        // SettingsPath is built under this Config folder, so the settings written here sit below
        // XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("SELRIZA_ADB", Path.Combine(LearningHubStandIn.RepositoryRoot, "stubs", "adb", "adb"));
        Environment.SetEnvironmentVariable("SELRIZA_HEADSET", Headset);
        var hubUrl = hub?.BaseUrl ?? "http://127.0.0.1:9";
        Environment.SetEnvironmentVariable("SELRIZA_PLATFORM_TOOLS_REPOSITORY", hubUrl + "/platform-tools/");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("selriza-data-").FullName);
        Settings = new Dictionary<string, object?>
        {
            ["libraryEndpoint"] = hubUrl + "/api/provisioner/releases",
            ["tenantEndpoint"] = hubUrl + "/api/provisioner/tenants",
            ["libraryRoot"] = Downloads,
            ["releaseSelections"] = selectedReleases.Select(id => new { releaseId = id, isSelected = true }).ToArray(),
        };
        WriteSettings();
        if (saveKey)
        {
            // Saved only after the environment variables above point at this workspace's folders.
            ProvisionerKeyStore.Save(LearningHubStandIn.Key);
        }
    }

    public string Config { get; }
    public string Downloads { get; }
    public string Headset { get; }
    public Dictionary<string, object?> Settings { get; }
    public string SettingsPath => Path.Combine(Config, "Selriza Deployment", "settings.json");

    public void WriteSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Serializes the whole dictionary on each call. Tests change Settings and then call this
        // to overwrite the file before the next Open.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings));
    }

    /// <summary>A file at the headset folder's top that switches the adb stand-in (see stubs/adb/adb).</summary>
    public void SetHeadsetMarker(string name, string text = "") =>
        File.WriteAllText(Path.Combine(Headset, ".stand-in-" + name), text);

    /// <summary>
    /// TrimStart makes a device path relative; otherwise Path.Combine would return the rooted path
    /// alone. For example, "/sdcard/a.txt" maps to Headset/sdcard/a.txt.
    /// </summary>
    public string HeadsetPath(string devicePath) => Path.Combine(Headset, devicePath.TrimStart('/'));

    public MainWindow Open()
    {
        // Shown without waiting for it; its background work advances only while WaitUntil pumps
        // the dispatcher.
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>Lets the window's work run until the condition holds.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 60, Func<string>? what = null)
    {
        // Each pass checks the condition, fails with the optional what text once the deadline has
        // passed, runs queued UI jobs, then yields for 20 ms. The default limit is 60 s.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The window did not get there in time. " + what?.Invoke());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static string Title(Window window) => window.FindControl<TextBlock>("MainTitleText")!.Text ?? "";

    /// <summary>
    /// On timeout, the failure message includes the title that is shown instead.
    /// </summary>
    public static Task WaitForTitle(Window window, string title) => WaitUntil(() => Title(window) == title, what: () => $"It shows \"{Title(window)}\".");

    public static string Details(Window window) => window.FindControl<TextBox>("DetailsBox")!.Text ?? "";

    /// <summary>Opens the window, waits for the library and presses Continue.</summary>
    public async Task<MainWindow> Reach(string title)
    {
        var window = Open();
        await WaitForTitle(window, "Choose what this headset needs");
        Click(window, "PrimaryButton");
        await WaitForTitle(window, title);
        return window;
    }

    /// <summary>
    /// Raises ClickEvent directly rather than through pointer input. An unknown name makes
    /// FindControl return null, and the call then throws.
    /// </summary>
    public static void Click(Window window, string name) =>
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
