using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Selriza.Provisioner.Core.Analytics;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Desktop;
using static Selriza.Provisioner.Tests.Workspace;

namespace Selriza.Provisioner.Tests;

/// <summary>The headset behind the adb stand-in: connection, check, review, analytics and update.</summary>
public class HeadsetTests : IClassFixture<HubFixture>
{
    /// <summary>
    /// Device content roots of the two sample apps, mapped into the headset folder through
    /// HeadsetPath.
    /// </summary>
    private const string SurgicalRoot = "/storage/emulated/0/Android/obb/com.evladex.surgicalvr";
    private const string Selriza360Root = "/storage/emulated/0/Android/obb/com.evladex.app360.vr";
    private readonly LearningHubStandIn _hub;

    public HeadsetTests(HubFixture fixture) => _hub = fixture.Hub;

    /// <summary>
    /// Returns an empty string when the summary has no text, so Contains checks fail on the text
    /// and do not throw on null.
    /// </summary>
    private static string Summary(Window window) => window.FindControl<TextBlock>("SummaryText")!.Text ?? "";

    /// <summary>
    /// Searches the whole visual tree under the cleanup panel, because the check boxes may be
    /// nested inside other controls.
    /// </summary>
    private static CheckBox[] CleanupBoxes(Window window) =>
        window.FindControl<StackPanel>("CleanupListPanel")!.GetVisualDescendants().OfType<CheckBox>().ToArray();

    /// <summary>
    /// Waits for the title and then for the status text, so callers continue only once the status
    /// line has been set to a "This headset" message.
    /// </summary>
    private static async Task ReachAnalytics(MainWindow window)
    {
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Analytics setup");
        await WaitUntil(() => window.FindControl<TextBlock>("AnalyticsSetupStatusText")!.Text?.StartsWith("This headset") == true);
    }

    /// <summary>
    /// Copies the hub's stub apk to /data/app/&lt;package&gt;/base.apk in the headset folder. The
    /// update test checks this same path after installing.
    /// </summary>
    private static void InstallOnHeadset(Workspace workspace, string appKey, string apk, string packageId)
    {
        var target = workspace.HeadsetPath($"/data/app/{packageId}/base.apk");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Path.Combine(LearningHubStandIn.RepositoryRoot, "stubs", "learninghub", "content", appKey, "files", apk), target);
    }

    [AvaloniaFact]
    public async Task PillShowsEachConnectionStateAndPulsesOnConnect()
    {
        var workspace = new Workspace(_hub);
        // Open only shows the window and runs no steps, so the pill is watched from its first
        // state.
        var window = workspace.Open();
        var pill = window.FindControl<TextBlock>("HeadsetConnectionText")!;

        await WaitUntil(() => pill.Text == "Headset: connected");
        // Once connected, the pill border must no longer be the colour #303940.
        Assert.NotEqual(Color.Parse("#303940"), ((ISolidColorBrush)window.FindControl<Border>("HeadsetStatusPill")!.BorderBrush!).Color);
        foreach (var (marker, text) in new[]
                 {
                     ("unauthorized", "Headset: allow USB debugging"),
                     ("offline", "Headset: connection offline"),
                     ("two-headsets", "Headsets: 2 connected"),
                     ("no-headset", "Headset: not connected"),
                 })
        {
            // Each marker is deleted after its check, so the next marker is the only one present.
            workspace.SetHeadsetMarker(marker);
            await WaitUntil(() => pill.Text == text);
            File.Delete(Path.Combine(workspace.Headset, ".stand-in-" + marker));
        }

        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckOfAnEmptyHeadsetPlansTheCopyAndShowsThePreflight()
    {
        // Selects only the Surgical VR release before reaching the review page.
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);

        var window = await workspace.Reach("Review this headset");

        // 17 MB is the single knee video, matching the 17 × 1024 × 1024 bytes checked after an
        // update.
        Assert.Contains("Install: 17 MB to copy", Summary(window));
        foreach (var line in new[] { "Headset model: Quest 3", "Android SDK: 32", "Write test passed: yes", "Headset battery: 80% (charging)", "Installed APK: NotInstalled", "Headset available storage:" })
        {
            Assert.Contains(line, Details(window));
        }

        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckNamesNoHeadsetUnauthorizedOfflineAndSeveralHeadsets()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        // The no-headset marker stops the flow at "Connect a headset". It is deleted before the
        // loop so that only the loop's own markers apply.
        workspace.SetHeadsetMarker("no-headset");
        var window = await workspace.Reach("Connect a headset");
        File.Delete(Path.Combine(workspace.Headset, ".stand-in-no-headset"));

        foreach (var (marker, message) in new[]
                 {
                     ("unauthorized", "has not authorised USB debugging"),
                     ("offline", "its ADB connection is offline"),
                     ("two-headsets", "More than one headset is connected"),
                 })
        {
            workspace.SetHeadsetMarker(marker);
            // Start Over followed by the primary button reruns the check under the new marker.
            Click(window, "StartOverButton");
            Click(window, "PrimaryButton");
            await WaitForTitle(window, "The headset check needs attention");
            Assert.Contains(message, Details(window));
            File.Delete(Path.Combine(workspace.Headset, ".stand-in-" + marker));
        }

        window.Close();
    }

    [AvaloniaFact]
    public async Task ModulePublishedWithoutItsThumbnailStopsTheCheck()
    {
        var content = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(LearningHubStandIn.RepositoryRoot, "stubs", "learninghub", "content", "selriza360"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(content, "selriza360", Path.GetRelativePath(Path.Combine(LearningHubStandIn.RepositoryRoot, "stubs", "learninghub", "content", "selriza360"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        File.Delete(Path.Combine(content, "selriza360", "files", "Content", "Modules", "anatomy", "thumbnail.jpg"));
        // A separate hub serves the altered copy, and the using declaration stops it when the test
        // ends.
        using var hub = new LearningHubStandIn($"--content \"{content}\"");

        // The missing thumbnail stops the flow at the local-files step, before any headset check.
        var window = await new Workspace(hub, selectedReleases: Selriza360).Reach("Some local files need updating");

        Assert.Contains("Anatomy Tour is missing Content/Modules/anatomy/thumbnail.jpg.", Details(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ReviewListsAnotherAppAndAModuleNotSelectedForRemoval()
    {
        var workspace = new Workspace(_hub);
        // Only the knee module of Surgical VR is selected, and modulesSelectionConfigured marks
        // this as a real choice rather than no choice made.
        workspace.Settings["releaseSelections"] = new[]
        {
            new { releaseId = SurgicalVr, isSelected = true, moduleIds = new[] { "surgicalvr-knee" }, modulesSelectionConfigured = true }
        };
        workspace.WriteSettings();
        InstallOnHeadset(workspace, "selriza360", "Selriza360.apk", "com.evladex.app360.vr");
        var hip = workspace.HeadsetPath(SurgicalRoot + "/SurgeryVR/Hip/hip.bundle");
        Directory.CreateDirectory(Path.GetDirectoryName(hip)!);
        // "left from an earlier update" is 27 bytes, which becomes the "27 B" shown in the cleanup
        // list and the summary.
        File.WriteAllText(hip, "left from an earlier update");

        var window = await workspace.Reach("Review this headset");
        var boxes = CleanupBoxes(window);

        // Two candidates are offered: the installed app that is not selected, and the Hip module
        // that is not selected.
        Assert.Equal(
            new[] { "Remove Selriza 360  -  installed app", "Remove Surgical VR - Hip Replacement  -  1 file  -  27 B" },
            boxes.Select(box => ((TextBlock)box.Content!).Text));
        boxes[1].IsChecked = true;
        // Setting IsChecked in code raises no Click, so the test raises it to make the window
        // recompute its summary.
        boxes[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Remove: 1 item(s) selected (27 B)", Summary(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnalyticsSetupReadsTheHeadsetAndWritesTheEnteredValuesBack()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        var document = workspace.HeadsetPath(SharedAnalyticsState.DocumentsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(document)!);
        // Prefills the analytics document on the headset, including a statements array that the
        // app does not edit.
        File.WriteAllText(document, """{"tenantCode":"st-claras","headsetId":"HS-9","eventId":"EV-1","statements":[1,2]}""");
        var window = await workspace.Reach("Review this headset");
        await ReachAnalytics(window);
        var primary = window.FindControl<Button>("PrimaryButton")!;
        var headsetId = window.FindControl<TextBox>("HeadsetIdTextBox")!;

        Assert.Equal("st-claras", ((LearningHubTenant)window.FindControl<ComboBox>("TenantComboBox")!.SelectedItem!).Code);
        Assert.Equal(("HS-9", "EV-1"), (headsetId.Text, window.FindControl<TextBox>("EventIdTextBox")!.Text));
        Assert.True(primary.IsEnabled);
        headsetId.Text = "";
        // RunJobs drains queued UI work, so the button's enabled state reflects the new text
        // before it is asserted.
        Dispatcher.UIThread.RunJobs();
        Assert.False(primary.IsEnabled);
        headsetId.Text = "HS-10";
        Dispatcher.UIThread.RunJobs();
        Assert.True(primary.IsEnabled);

        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Ready to update this headset");
        Click(window, "PrimaryButton");
        Click(window, "PrimaryButton");
        // The update starts only from the confirmation overlay's Start Update button.
        window.FindControl<Border>("UpdateConfirmationOverlay")!.GetVisualDescendants().OfType<Button>()
            .Single(button => Equals(button.Content, "Start Update")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitForTitle(window, "Headset ready");

        var written = JsonNode.Parse(File.ReadAllText(document))!;
        // The tenant and event id are kept, and the edited headset id is written.
        Assert.Equal(("st-claras", "HS-10", "EV-1"), ((string?)written["tenantCode"], (string?)written["headsetId"], (string?)written["eventId"]));
        // The two existing statements survive the write back.
        Assert.Equal(2, written["statements"]!.AsArray().Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task KeyOfOneTenantLocksTheTenant()
    {
        // This hub is started with a single tenant, so the picker holds one entry, is disabled and
        // shows the locked note.
        using var hub = new LearningHubStandIn("--tenant north-general");
        var window = await new Workspace(hub, selectedReleases: SurgicalVr).Reach("Review this headset");
        await ReachAnalytics(window);
        var tenants = window.FindControl<ComboBox>("TenantComboBox")!;

        Assert.Equal(1, tenants.ItemCount);
        Assert.Equal("north-general", ((LearningHubTenant)tenants.SelectedItem!).Code);
        Assert.False(tenants.IsEnabled);
        Assert.True(window.FindControl<TextBlock>("TenantLockedNote")!.IsVisible);
        window.Close();
    }

    /// <summary>
    /// Finds the overlay button by its content, such as "Cancel" or "Start Update", and raises its
    /// Click.
    /// </summary>
    private static void StartUpdate(MainWindow window, string button) =>
        window.FindControl<Border>("UpdateConfirmationOverlay")!.GetVisualDescendants().OfType<Button>()
            .Single(item => Equals(item.Content, button)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task UpdateAsksFirstThenInstallsTwoAppsWithTheirContentMarkersAndAnalytics()
    {
        var workspace = new Workspace(_hub, selectedReleases: [SurgicalVr, Selriza360]);
        var window = await workspace.Reach("Review this headset");
        await ReachAnalytics(window);
        // Index 0 picks the first tenant the hub offers, and a headset id is entered, so the
        // analytics step can continue.
        window.FindControl<ComboBox>("TenantComboBox")!.SelectedIndex = 0;
        window.FindControl<TextBox>("HeadsetIdTextBox")!.Text = "HS-1";
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Ready to update this headset");
        var overlay = window.FindControl<Border>("UpdateConfirmationOverlay")!;

        Click(window, "PrimaryButton");
        Assert.True(overlay.IsVisible);
        // Two apps are selected; the text reports 2 apps and 17 MB to copy.
        Assert.StartsWith("This will update 2 apps and copy 17 MB.", window.FindControl<TextBlock>("UpdateConfirmationText")!.Text);
        // Cancel closes the overlay and stays on the ready step without installing anything.
        StartUpdate(window, "Cancel");
        Assert.False(overlay.IsVisible);
        Assert.Equal("Ready to update this headset", Title(window));
        Click(window, "PrimaryButton");
        StartUpdate(window, "Start Update");
        await WaitForTitle(window, "Headset ready");

        // After the update, the headset must hold both APKs, content and a release marker under
        // each content root, and a file under /data/system/appops for the Selriza 360 package.
        foreach (var path in new[]
                 {
                     "/data/app/com.evladex.surgicalvr/base.apk",
                     "/data/app/com.evladex.app360.vr/base.apk",
                     SurgicalRoot + "/SurgeryVR/Knee/knee-theatre.mp4",
                     SurgicalRoot + "/.selriza-release.json",
                     Selriza360Root + "/Modules/anatomy/thumbnail.jpg",
                     Selriza360Root + "/.selriza-release.json",
                     "/data/system/appops/com.evladex.app360.vr",
                 })
        {
            Assert.True(File.Exists(workspace.HeadsetPath(path)), path);
        }

        var marker = JsonNode.Parse(File.ReadAllText(workspace.HeadsetPath(SurgicalRoot + "/.selriza-release.json")))!;
        // The marker records the provisioner version as dot-separated numbers with at least two
        // parts.
        Assert.Matches(@"^\d+(\.\d+)+$", (string?)marker["provisionerVersion"]);
        Assert.Equal(17 * 1024 * 1024, new FileInfo(workspace.HeadsetPath(SurgicalRoot + "/SurgeryVR/Knee/knee-theatre.mp4")).Length);
        Assert.Equal("HS-1", (string?)JsonNode.Parse(File.ReadAllText(workspace.HeadsetPath(SharedAnalyticsState.DocumentsPath)))!["headsetId"]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateRefusesAHeadsetWithoutTheStorageReserve()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        // The free-kb marker sets 1048576 KB, which is 1 GiB, as the headset's free storage.
        workspace.SetHeadsetMarker("free-kb", "1048576");
        var window = await workspace.Reach("Review this headset");
        await ReachAnalytics(window);
        window.FindControl<TextBox>("HeadsetIdTextBox")!.Text = "HS-2";
        window.FindControl<ComboBox>("TenantComboBox")!.SelectedIndex = 0;
        Click(window, "PrimaryButton");
        // The first click goes from analytics to the ready step, and the second opens the
        // confirmation overlay.
        Click(window, "PrimaryButton");
        StartUpdate(window, "Start Update");

        await WaitForTitle(window, "The install did not finish");
        Assert.Contains("does not have enough free storage", Details(window));
        // The refusal happens before any install, so no APK is present.
        Assert.False(File.Exists(workspace.HeadsetPath("/data/app/com.evladex.surgicalvr/base.apk")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task HeadsetThatHasTheFilesIsMarkedReadyAndTheSelectedRemovalIsApplied()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        // Starting without a headset stops the flow before the check. By then the release is under
        // workspace.Downloads, so its files can be copied onto the headset first.
        workspace.SetHeadsetMarker("no-headset");
        var window = await workspace.Reach("Connect a headset");
        var release = Path.Combine(workspace.Downloads, "surgicalvr", SurgicalVr);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(release, "com.evladex.surgicalvr"), "*", SearchOption.AllDirectories))
        {
            var target = workspace.HeadsetPath(SurgicalRoot + "/" + Path.GetRelativePath(Path.Combine(release, "com.evladex.surgicalvr"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // An extra file in the release's content folder becomes the single cleanup candidate.
        File.WriteAllText(workspace.HeadsetPath(SurgicalRoot + "/SurgeryVR/old.bundle"), "extra");
        InstallOnHeadset(workspace, "surgicalvr", "SurgicalVR.apk", "com.evladex.surgicalvr");
        // Removing the marker lets the next primary click run the check against the prepared
        // headset.
        File.Delete(Path.Combine(workspace.Headset, ".stand-in-no-headset"));
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "This headset has extra content");
        // When the files already match, the primary action only marks the headset ready instead of
        // copying.
        Assert.Equal("Mark Headset Ready", window.FindControl<Button>("PrimaryButton")!.Content);
        var box = Assert.Single(CleanupBoxes(window));
        box.IsChecked = true;
        box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Click(window, "PrimaryButton");
        StartUpdate(window, "Start Update");
        await WaitForTitle(window, "Headset ready");

        // Marking the headset ready writes the release marker and also applies the selected
        // removal.
        Assert.True(File.Exists(workspace.HeadsetPath(SurgicalRoot + "/.selriza-release.json")));
        Assert.False(File.Exists(workspace.HeadsetPath(SurgicalRoot + "/SurgeryVR/old.bundle")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task BackAndStartOverReturnToTheStepsTheyName()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        var window = await workspace.Reach("Review this headset");
        await ReachAnalytics(window);

        // Back goes one step at a time: from analytics to review, then to the selection step.
        Click(window, "BackStepButton");
        Assert.Equal("Review this headset", Title(window));
        Click(window, "BackStepButton");
        Assert.Equal("Choose what this headset needs", Title(window));
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Review this headset");
        // Start Over returns to the selection step and clears the earlier check, shown by the "Not
        // checked yet" summary.
        Click(window, "StartOverButton");

        Assert.Equal("Choose what this headset needs", Title(window));
        Assert.True(window.FindControl<Button>("PrimaryButton")!.IsEnabled);
        Assert.Contains("Not checked yet", Summary(window), StringComparison.OrdinalIgnoreCase);
        window.Close();
    }
}
