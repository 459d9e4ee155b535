/*
 * Walks MainWindow through the provisioning screens against LearningHubStandIn and the adb script
 * in stubs/. It covers choosing a download folder, selecting cards and module boxes that persist
 * across restarts, downloading a selection by ranges, and the screen for local files that are
 * missing or no longer match. Tests find each step by its MainTitleText title and move on with
 * PrimaryButton or StartOverButton. With the no-headset marker, each flow ends at "Connect a
 * headset".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Selriza.Provisioner.Desktop;
using static Selriza.Provisioner.Tests.Workspace;

namespace Selriza.Provisioner.Tests;

/// <summary>The steps from the app library to an updated headset, through the stand-ins.</summary>
public class WorkflowTests : IClassFixture<HubFixture>
{
    /// <summary>
    /// A file of the Surgical VR release, relative to the download folder, used for both the
    /// range-download checks and the changed-file checks.
    /// </summary>
    private const string KneeVideo = "surgicalvr/surgicalvr-1.8.2/com.evladex.surgicalvr/SurgeryVR/Knee/knee-theatre.mp4";
    private const string SurgicalRoot = "/storage/emulated/0/Android/obb/com.evladex.surgicalvr";
    private readonly LearningHubStandIn _hub;

    public WorkflowTests(HubFixture fixture) => _hub = fixture.Hub;

    private static CheckBox[] CheckBoxes(Window window, string panel) =>
        window.FindControl<Panel>(panel)!.GetVisualDescendants().OfType<CheckBox>().ToArray();

    /// <summary>
    /// Sets the value and also raises Click, because setting IsChecked in code raises no Click for
    /// the window's handlers.
    /// </summary>
    private static void Tick(CheckBox box, bool value)
    {
        box.IsChecked = value;
        box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task FirstRunAsksForTheDownloadFolder()
    {
        var workspace = new Workspace(_hub);
        // An empty libraryRoot means that no download folder has been chosen yet.
        workspace.Settings["libraryRoot"] = "";
        workspace.WriteSettings();
        var window = workspace.Open();

        await WaitForTitle(window, "Choose where to keep app files");
        Assert.Equal("Choose Folder", window.FindControl<Button>("PrimaryButton")!.Content);
        Assert.True(window.FindControl<Button>("PrimaryButton")!.IsEnabled);
        Assert.False(window.FindControl<Button>("OpenFolderButton")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CardsAndModuleBoxesSelectAndAreRememberedAcrossRestarts()
    {
        var workspace = new Workspace(_hub);
        var window = workspace.Open();
        await WaitForTitle(window, "Choose what this headset needs");
        // The catalogue's scroller attaches its cards in a layout pass: run one before the click.
        window.UpdateLayout();
        // A card is found by its Tag, which holds the release id.
        var card = window.FindControl<StackPanel>("ReleaseListPanel")!.GetVisualDescendants()
            .OfType<Border>().First(border => Equals(border.Tag, SurgicalVr));
        // Maps the point (10, 10) inside the card to window coordinates, so that a real pointer
        // press and release selects the card.
        var point = card.TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.True(window.FindControl<Button>("PrimaryButton")!.IsEnabled);

        var modules = CheckBoxes(window, "ReleaseListPanel");
        // Selecting the card ticks both of its module boxes.
        Assert.Equal(new bool?[] { true, true }, modules.Select(box => box.IsChecked));
        Tick(modules[1], false);
        window.Close();

        var again = workspace.Open();
        await WaitForTitle(again, "Choose what this headset needs");
        // After a restart, the second box is still unticked, so the choice was saved.
        Assert.Equal(new bool?[] { true, false }, CheckBoxes(again, "ReleaseListPanel").Select(box => box.IsChecked));
        again.FindControl<StackPanel>("ReleaseListPanel")!.GetVisualDescendants().OfType<Button>()
            .First(button => Equals(button.Content, "Select all")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(new bool?[] { true, true }, CheckBoxes(again, "ReleaseListPanel").Select(box => box.IsChecked));
        // The saved JSON has to name the surgicalvr-hip module once Select all has run.
        Assert.Contains("surgicalvr-hip", File.ReadAllText(workspace.SettingsPath));
        again.Close();
    }

    [AvaloniaFact]
    public async Task ContinueDownloadsTheSelectionByRangesIntoTheBuildFolderThenChecksIt()
    {
        // Surgical VR is preselected, so Continue starts its download straight away.
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        workspace.SetHeadsetMarker("no-headset");

        var window = await workspace.Reach("Connect a headset");

        var video = new FileInfo(Path.Combine(workspace.Downloads, KneeVideo));
        // 17 × 1024 × 1024 = 17,825,792 bytes, which is the whole file.
        Assert.Equal(17 * 1024 * 1024, video.Length);
        Assert.Contains("Recent S3 range requests:", Details(window));
        // The 8 MB–16 MB slice in the log shows that the file arrived in ranged parts.
        Assert.Contains("knee-theatre.mp4 8 MB-16 MB", Details(window));
        Assert.Equal("Headset: not connected", window.FindControl<TextBlock>("HeadsetConnectionText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChangedLocalFileNeedsUpdatingAndCanBeDownloadedAgainOrUsedAfterAcknowledging()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        workspace.SetHeadsetMarker("no-headset");
        var window = await workspace.Reach("Connect a headset");
        var video = Path.Combine(workspace.Downloads, KneeVideo);
        var bytes = File.ReadAllBytes(video);
        // Flips every bit of the last byte, so the length stays the same and only the content
        // differs.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(video, bytes);

        // Starting over and continuing runs the file check again.
        Click(window, "StartOverButton");
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Some local files need updating");
        var continueAnyway = window.FindControl<Button>("ContinueUnverifiedButton")!;
        // Continue anyway stays disabled until the confirmation box is ticked.
        Assert.False(continueAnyway.IsEnabled);
        Tick(window.FindControl<CheckBox>("ConfirmUnverifiedCacheCheckBox")!, true);
        Assert.True(continueAnyway.IsEnabled);

        // The primary button downloads the file again, which replaces the changed bytes.
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Connect a headset");
        Assert.NotEqual(bytes, File.ReadAllBytes(video));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OfflineMissingFilesAreUnavailableAndSavedFilesNeedTheAcknowledgement()
    {
        var workspace = new Workspace(_hub, selectedReleases: SurgicalVr);
        workspace.SetHeadsetMarker("no-headset");
        (await workspace.Reach("Connect a headset")).Close();
        // The loopback address makes the library unreachable on the next open.
        workspace.Settings["libraryEndpoint"] = "http://127.0.0.1:9/api/provisioner/releases";
        workspace.WriteSettings();
        var video = Path.Combine(workspace.Downloads, KneeVideo);
        var bytes = File.ReadAllBytes(video);
        File.Delete(video);

        var window = await workspace.Reach("Some local files need updating");
        var primary = window.FindControl<Button>("PrimaryButton")!;
        var continueSaved = window.FindControl<Button>("ContinueUnverifiedButton")!;
        // A file that is missing while offline can't be fetched, so the primary button is disabled
        // with this label. Even the acknowledgement doesn't enable continuing with saved files.
        Assert.Equal(("Files Unavailable Offline", false), (primary.Content, primary.IsEnabled));
        Tick(window.FindControl<CheckBox>("ConfirmUnverifiedCacheCheckBox")!, true);
        Assert.False(continueSaved.IsEnabled);

        // Writes the file back with its first byte changed, so it is present but no longer
        // matches.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(video, bytes);
        Click(window, "StartOverButton");
        Click(window, "PrimaryButton");
        await WaitForTitle(window, "Some local files need updating");
        Assert.Equal("Continue with Saved Files", continueSaved.Content);
        Assert.False(continueSaved.IsEnabled);
        // With the file present, the acknowledgement enables continuing with the saved copy, which
        // reaches the headset step while offline.
        Tick(window.FindControl<CheckBox>("ConfirmUnverifiedCacheCheckBox")!, true);
        Click(window, "ContinueUnverifiedButton");
        await WaitForTitle(window, "Connect a headset");
        window.Close();
    }
}
