using System.Diagnostics;
using System.Text.Json;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Tests;

/// <summary>The Learning Hub stand-in from stubs/, started on a free port of this machine.</summary>
public sealed class LearningHubStandIn : IDisposable
{
    public const string Key = "lhk_test_key";
    private readonly Process _process;

    public LearningHubStandIn(string? content = null)
    {
        var ready = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ready.json");
        var arguments = $"\"{Path.Combine(RepositoryRoot, "stubs", "learninghub", "server.py")}\" --key {Key} --ready-file \"{ready}\"";
        _process = Process.Start(new ProcessStartInfo("python3", content is null ? arguments : arguments + $" --content \"{content}\""))!;
        for (var attempt = 0; attempt < 300 && !File.Exists(ready); attempt++)
        {
            Thread.Sleep(100);
        }

        BaseUrl = JsonDocument.Parse(File.ReadAllText(ready)).RootElement.GetProperty("baseUrl").GetString()!;
    }

    public string BaseUrl { get; }

    public static string RepositoryRoot { get; } = FindRoot(AppContext.BaseDirectory);

    private static string FindRoot(string start) =>
        File.Exists(Path.Combine(start, "Selriza.slnx")) ? start : FindRoot(Path.GetDirectoryName(start.TrimEnd('/'))!);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

/// <summary>A config folder of its own for one window, with the settings file the app reads.</summary>
public sealed class Workspace
{
    public Workspace(string? libraryEndpoint, bool saveKey = true)
    {
        Config = Directory.CreateTempSubdirectory("selriza-config-").FullName;
        Downloads = Directory.CreateTempSubdirectory("selriza-downloads-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        WriteSettings(new Dictionary<string, object?>
        {
            ["libraryEndpoint"] = libraryEndpoint ?? "http://127.0.0.1:9/api/provisioner/releases",
            ["tenantEndpoint"] = (libraryEndpoint ?? "http://127.0.0.1:9/").Replace("releases", "tenants"),
            ["libraryRoot"] = Downloads,
        });
        if (saveKey)
        {
            ProvisionerKeyStore.Save(LearningHubStandIn.Key);
        }
    }

    public string Config { get; }
    public string Downloads { get; }
    public string SettingsPath => Path.Combine(Config, "Selriza Deployment", "settings.json");

    public void WriteSettings(Dictionary<string, object?> settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
    }

    /// <summary>Lets the window's work run until the condition holds.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The window did not get there in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
