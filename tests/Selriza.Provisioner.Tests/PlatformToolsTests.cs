/*
 * Checks the ADB tooling flow against the platform-tools listing that LearningHubStandIn serves. A
 * newer stable version is offered, installed under its own versioned folder and then used by both
 * client and server. An archive whose checksum mismatches is refused. A listing checked less than
 * a day ago is not asked for again. A run from the build folder offers no app update. Banner and
 * Details read named controls, and every test polls with WaitUntil because the checks run after
 * the window opens.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using static Selriza.Provisioner.Tests.Workspace;

namespace Selriza.Provisioner.Tests;

/// <summary>The ADB environment and Platform Tools update from the repository stand-in, and the app update.</summary>
public class PlatformToolsTests : IClassFixture<HubFixture>
{
    private readonly LearningHubStandIn _hub;

    public PlatformToolsTests(HubFixture fixture) => _hub = fixture.Hub;

    /// <summary>
    /// Reads the ADB banner, with null read as empty.
    /// </summary>
    private static string Banner(Window window) => window.FindControl<TextBlock>("AdbUpdateText")!.Text ?? "";

    [AvaloniaFact]
    public async Task NewerStableAdbIsOfferedInstalledAndUsed()
    {
        var workspace = new Workspace(_hub);
        var window = workspace.Open();
        await WaitUntil(() => Banner(window) == "ADB update available  ·  35.0.2 → 36.0.0");
        Assert.Contains("ADB client: 35.0.2 (", Details(window));

        Click(window, "AdbUpdateButton");
        // On timeout, the what callback adds the current banner text to the failure message.
        await WaitUntil(() => Banner(window) == "ADB 36.0.0 installed and ready.", what: () => Banner(window));

        // Group 1 captures the installed adb path, and the back-reference \1 makes the server line
        // name that same binary. Both client and server must therefore run the downloaded 36.0.0
        // build. (.|\n)* spans the lines between them.
        Assert.Matches(@"ADB client: 36\.0\.0 \((.*/Selriza Deployment/platform-tools/36\.0\.0/platform-tools/adb)\)(.|\n)*ADB server: 36\.0\.0 \(\1\)", Details(window));
        Assert.DoesNotContain("ADB sharing", Details(window));
        // The installed path is persisted as managedAdbPath in settings.json.
        Assert.Contains("\"managedAdbPath\": \"", File.ReadAllText(workspace.SettingsPath));
        Assert.Contains("36.0.0/platform-tools/adb", Environment.GetEnvironmentVariable("SELRIZA_ADB"));
        var pill = window.FindControl<TextBlock>("HeadsetConnectionText")!;
        // Clearing the pill and waiting for it to fill again shows that headset polling still
        // works with the new adb.
        pill.Text = "";
        await WaitUntil(() => pill.Text == "Headset: connected");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ArchiveWhoseChecksumDiffersFromTheListingIsRefused()
    {
        // A separate hub started with an extra flag and disposed at the end of the test, so the
        // shared fixture's hub is unchanged.
        using var hub = new LearningHubStandIn("--bad-platform-tools-checksum");
        var window = new Workspace(hub).Open();
        await WaitUntil(() => window.FindControl<Button>("AdbUpdateButton")!.IsVisible);

        Click(window, "AdbUpdateButton");
        await WaitUntil(() => Banner(window) == "ADB update failed. Open Details for the error.");

        Assert.Contains("did not match Google's repository checksum", Details(window));
        // SELRIZA_ADB still points at the adb under stubs/, so a refused archive leaves the
        // previous adb in use.
        Assert.Contains("stubs/adb/adb", Environment.GetEnvironmentVariable("SELRIZA_ADB"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ListingIsNotAskedForAgainWithinADayOfACheck()
    {
        // With no hub, every endpoint points at the loopback fallback, so any online check fails
        // and the cached settings are the only source of the version.
        var workspace = new Workspace(null);
        workspace.Settings["latestStablePlatformToolsVersion"] = "36.0.1";
        // 23 hours ago is within a day, so the cached 36.0.1 is offered and Details records no
        // failed online check.
        workspace.Settings["platformToolsVersionCheckedAtUtc"] = DateTimeOffset.UtcNow.AddHours(-23);
        workspace.WriteSettings();
        var window = workspace.Open();
        await WaitUntil(() => Banner(window) == "ADB update available  ·  35.0.2 → 36.0.1");
        Assert.DoesNotContain("online check failed", Details(window));
        window.Close();

        // 25 hours ago is past a day, so the check is made, fails, and the cached value is used
        // with a note in Details.
        workspace.Settings["platformToolsVersionCheckedAtUtc"] = DateTimeOffset.UtcNow.AddHours(-25);
        workspace.WriteSettings();
        var later = workspace.Open();
        await WaitUntil(() => Details(later).Contains("Using cached stable Platform Tools information because the online check failed"));
        later.Close();
    }

    [AvaloniaFact]
    public async Task CopyRunFromTheBuildFolderOffersNoAppUpdateAndNoError()
    {
        var workspace = new Workspace(_hub);
        Environment.SetEnvironmentVariable("SELRIZA_UPDATE_FEED", _hub.BaseUrl + "/updates/");
        var window = workspace.Open();
        await WaitForTitle(window, "Choose what this headset needs");

        // Even with an update feed set, a run from the build folder shows no update button and
        // writes no app-update line to Details.
        Assert.False(window.FindControl<Button>("UpdateAppButton")!.IsVisible);
        Assert.DoesNotContain("App update", Details(window));
        window.Close();
    }
}
