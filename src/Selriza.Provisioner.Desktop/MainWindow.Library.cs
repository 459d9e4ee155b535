/*
 * Loads the app library from Learning Hub with the saved access key, keeps a copy of it in the
 * download folder, falls back to that copy when Learning Hub cannot be reached, and asks for the
 * access key when it is missing or rejected.
 */
using System.Net;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Interactivity;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The saved library copy sits at the top of the download folder, beside the per-build folders
    /// that GetReleaseCacheRoot(release) adds below it, so one copy covers every release in the
    /// library.
    /// </summary>
    private string GetSavedLibraryPath() => Path.Combine(GetReleaseCacheRoot(), "learning-hub-library.json");

    /// <summary>
    /// On success the fetched library replaces _library and every offline marker is cleared. A 401
    /// marks the key as rejected. Network, timeout, invalid-operation and JSON failures switch to
    /// the saved copy. Any other exception reaches the caller.
    /// </summary>
    private async Task LoadLibraryWithOfflineFallbackAsync()
    {
        try
        {
            _library = await new LearningHubLibraryClient().GetReleasesAsync(_settings.LibraryEndpoint);
            _offlineMode = false;
            _offlineReason = null;
            _offlineLibrarySavedAt = null;
            // The copy is written only when a download folder is set, because the save path is
            // built from LibraryRoot.
            if (!string.IsNullOrWhiteSpace(_settings.LibraryRoot))
            {
                Directory.CreateDirectory(GetReleaseCacheRoot());
                await File.WriteAllTextAsync(
                    GetSavedLibraryPath(),
                    JsonSerializer.Serialize(new SavedLibrary(DateTimeOffset.UtcNow, _library), ManifestSerializer.Options));
            }
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // This filter is tried before the broader one below, so a rejected key leaves _library
            // null instead of loading the saved copy.
            _accessKeyRejected = true;
            _library = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            _offlineMode = true;
            // GetBaseException returns the innermost exception, so the reason shown is the
            // underlying cause rather than a wrapper's message.
            _offlineReason = ex.GetBaseException().Message;
            var saved = ReadSavedLibrary();
            // With no readable saved copy both values stay null, which GetOfflineModeMessage
            // reports as no saved catalogue.
            _library = saved?.Library;
            _offlineLibrarySavedAt = saved?.SavedAt;
        }
    }

    private SavedLibrary? ReadSavedLibrary()
    {
        try
        {
            // Yields null when no folder is set, when the file cannot be read (a missing file or
            // folder throws an IOException subclass) or when its JSON is invalid, so callers only
            // need a null check.
            return string.IsNullOrWhiteSpace(_settings.LibraryRoot)
                ? null
                : JsonSerializer.Deserialize<SavedLibrary>(File.ReadAllText(GetSavedLibraryPath()), ManifestSerializer.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private void ShowAccessKeyOverlay(bool rejected)
    {
        AccessKeyMessageText.Text = rejected
            ? ProvisionerApiKey.RejectedMessage
            : "Learning Hub needs your access key to load the app library.";
        AccessKeyInput.Text = "";
        AccessKeyErrorText.IsVisible = false;
        AccessKeyOverlay.IsVisible = true;
        AccessKeyInput.Focus();
    }

    /// <summary>
    /// A blank or whitespace-only entry shows an error and keeps the overlay open. Otherwise the
    /// trimmed key is saved before the overlay closes and Start runs.
    /// </summary>
    private void SaveAccessKeyClicked(object? sender, RoutedEventArgs e)
    {
        var key = AccessKeyInput.Text?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            AccessKeyErrorText.Text = "Enter an access key to continue.";
            AccessKeyErrorText.IsVisible = true;
            return;
        }

        ProvisionerKeyStore.Save(key);
        AccessKeyOverlay.IsVisible = false;
        Start();
    }

    private void CancelAccessKeyClicked(object? sender, RoutedEventArgs e) => AccessKeyOverlay.IsVisible = false;

    private void ChangeAccessKeyClicked(object? sender, RoutedEventArgs e) => ShowAccessKeyOverlay(false);

    /// <summary>
    /// Enter reuses the Save handler; KeyEventArgs derives from RoutedEventArgs, so the same
    /// arguments can be passed through.
    /// </summary>
    private void AccessKeyInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SaveAccessKeyClicked(sender, e);
        }
    }
}
