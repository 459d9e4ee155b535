/*
 * Drives MainWindow headlessly against the shared LearningHubStandIn process to check the release
 * library. It covers cards built from the hub's catalogue, the access-key overlay that refuses an
 * empty or wrong key and stores an accepted one, and the fallback to the catalogue saved in the
 * download folder when the library endpoint can't be reached. Each test builds a Workspace first,
 * which points environment variables and settings at fresh temporary folders, then opens the
 * window through it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Desktop;

namespace Selriza.Provisioner.Tests;

public class LibraryTests : IClassFixture<HubFixture>
{
    private readonly LearningHubStandIn _hub;

    public LibraryTests(HubFixture fixture) => _hub = fixture.Hub;

    /// <summary>
    /// Gathers the text of every TextBlock under the release list, with null read as empty, so a
    /// test can match a whole card line such as the title or the "Version - modules - size" line.
    /// </summary>
    private static string[] CardTexts(Window window) => window.FindControl<StackPanel>("ReleaseListPanel")!
        .GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();

    [AvaloniaFact]
    public async Task LibraryLoadsAsCardsWithTheSavedKey()
    {
        var window = new Workspace(_hub).Open();

        // The library loads asynchronously, so the test polls until a card is present before it
        // reads all the texts.
        await Workspace.WaitUntil(() => CardTexts(window).Contains("Surgical VR"));

        var texts = CardTexts(window);
        Assert.Contains("Selriza 360", texts);
        Assert.Contains("Version 1.8.2 - 2 modules - 17 MB", texts);
        // The catalogue came from the hub, so the offline banner stays hidden.
        Assert.False(window.FindControl<Border>("OfflineModeBorder")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task AccessKeyIsAskedForRefusedWhenEmptyAndSavedWhenAccepted()
    {
        // saveKey: false skips ProvisionerKeyStore.Save, so the window is expected to ask for a
        // key.
        var window = new Workspace(_hub, saveKey: false).Open();
        var overlay = window.FindControl<Border>("AccessKeyOverlay")!;
        var input = window.FindControl<TextBox>("AccessKeyInput")!;
        var save = window.FindControl<Button>("AccessKeySaveButton")!;
        var message = window.FindControl<TextBlock>("AccessKeyMessageText")!;
        await Workspace.WaitUntil(() => overlay.IsVisible);
        // Before any attempt is made, the message must not already be the rejection text.
        Assert.NotEqual(ProvisionerApiKey.RejectedMessage, message.Text);

        // An empty box is refused on the spot: the error text is visible straight after the click,
        // with no wait.
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(window.FindControl<TextBlock>("AccessKeyErrorText")!.IsVisible);

        input.Text = "wrong";
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A wrong key is sent to the hub, which refuses it, so the overlay stays up and shows the
        // rejection message.
        await Workspace.WaitUntil(() => overlay.IsVisible && message.Text == ProvisionerApiKey.RejectedMessage);

        input.Text = LearningHubStandIn.Key;
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Workspace.WaitUntil(() => CardTexts(window).Contains("Selriza 360"));
        Assert.False(overlay.IsVisible);
        // An accepted key closes the overlay and is persisted in the key store.
        Assert.Equal(LearningHubStandIn.Key, ProvisionerKeyStore.Read());

        // The change-key button reopens the overlay, and the replacement key can be read back with
        // no wait after Save.
        window.FindControl<Button>("ChangeAccessKeyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(overlay.IsVisible);
        input.Text = "replacement";
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("replacement", ProvisionerKeyStore.Read());
        window.Close();
    }

    [AvaloniaFact]
    public async Task UnreachableLearningHubUsesTheCatalogueSavedInTheDownloadFolder()
    {
        // One Workspace is reused so that the second window finds the download folder the first
        // load filled.
        var workspace = new Workspace(_hub);
        var online = workspace.Open();
        await Workspace.WaitUntil(() => CardTexts(online).Contains("Surgical VR"));
        online.Close();

        // Only the library endpoint moves, to a loopback address this test treats as unreachable;
        // the download folder stays the same.
        workspace.Settings["libraryEndpoint"] = "http://127.0.0.1:9/api/provisioner/releases";
        workspace.WriteSettings();
        var offline = workspace.Open();
        var banner = offline.FindControl<Border>("OfflineModeBorder")!;

        await Workspace.WaitUntil(() => banner.IsVisible && CardTexts(offline).Contains("Surgical VR"));
        // The banner's text states that saved release information is being used.
        Assert.Contains("using release information saved", offline.FindControl<TextBlock>("OfflineModeText")!.Text);
    }
}
