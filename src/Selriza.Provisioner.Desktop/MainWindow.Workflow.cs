/*
 * The toolbar and step navigation: the primary button of each step, Back and Start Over, the
 * download folder, downloads and continuing with files that could not be verified.
 */
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Dispatches the primary button on the current state. A click while IsBusy is ignored, and
    /// states not listed here, such as Downloading, do nothing.
    /// </summary>
    private async void PrimaryClicked(object? sender, RoutedEventArgs e)
    {
        if (IsBusy)
        {
            return;
        }

        switch (_state)
        {
            case WorkflowState.ChooseFolder:
                await ChooseFolderAsync();
                break;
            case WorkflowState.Browse:
                await CheckSelectedReleasesCacheAsync();
                break;
            case WorkflowState.CacheNeedsDownload:
                await DownloadSelectedReleasesAsync();
                break;
            // Retrying after a local or headset issue and connecting a headset all rerun the same
            // automatic checks.
            case WorkflowState.LocalIssue or WorkflowState.ConnectHeadset or WorkflowState.HeadsetIssue:
                await RunAutomaticChecksAsync();
                break;
            case WorkflowState.ReviewHeadset:
                SetState(WorkflowState.AnalyticsSetup);
                break;
            case WorkflowState.AnalyticsSetup:
                // The entered analytics setup is kept before the state moves on, so ReadyToInstall
                // sees it.
                KeepEnteredAnalyticsSetup();
                SetState(WorkflowState.ReadyToInstall);
                break;
            // Both ReadyToMark and ReadyToInstall go through InstallAsync.
            case WorkflowState.ReadyToMark or WorkflowState.ReadyToInstall:
                await InstallAsync();
                break;
        }
    }

    private void BackStepClicked(object? sender, RoutedEventArgs e)
    {
        // Back only steps back from ReadyToInstall and AnalyticsSetup. Every other state,
        // ReviewHeadset included, returns to Browse.
        SetState(_state switch
        {
            WorkflowState.ReadyToInstall => WorkflowState.AnalyticsSetup,
            WorkflowState.AnalyticsSetup => WorkflowState.ReviewHeadset,
            _ => WorkflowState.Browse
        });
    }

    /// <summary>Forgets the checks of this headset and keeps the app and module selections.</summary>
    private void StartOverClicked(object? sender, RoutedEventArgs e)
    {
        // Clears the headset check, the local summary, the cache checks, the unverified
        // permission, progress and the last error. _settings is left alone, so the chosen folder
        // stays.
        ForgetHeadsetCheck();
        _localSummary = null;
        _selectedSerial = null;
        _cacheChecks = [];
        _allowUnverifiedCache = false;
        _installProgress = null;
        _lastError = null;
        // With no folder saved the flow returns to choosing one; otherwise it returns to browsing.
        SetState(string.IsNullOrWhiteSpace(_settings.LibraryRoot) ? WorkflowState.ChooseFolder : WorkflowState.Browse);
    }

    private async void ChangeFolderClicked(object? sender, RoutedEventArgs e) => await ChooseFolderAsync();

    /// <summary>The download folder also holds the saved catalogue, so a new one reloads the library.</summary>
    private async Task ChooseFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to keep app files",
            AllowMultiple = false
        });
        // Only the first picked folder counts. A cancelled picker or a folder with no local path
        // leaves the settings unchanged.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The settings record is replaced by a copy with the new root and saved, then Start runs
        // against the new folder.
        _settings = _settings with { LibraryRoot = path };
        SaveSettings();
        Start();
    }

    private async void OpenFolderClicked(object? sender, RoutedEventArgs e) =>
        await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(_settings.LibraryRoot));

    /// <summary>
    /// Ticking the box only refreshes the view; the permission itself is set in
    /// ContinueUnverifiedClicked.
    /// </summary>
    private void ConfirmUnverifiedCacheChanged(object? sender, RoutedEventArgs e) => UpdateView();

    private async void ContinueUnverifiedClicked(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate box is treated like an unticked one.
        if (IsBusy || ConfirmUnverifiedCacheCheckBox.IsChecked != true)
        {
            return;
        }

        // The flag is set before the checks run so that they can accept files that could not be
        // verified.
        _allowUnverifiedCache = true;
        await RunAutomaticChecksAsync();
    }

    private async Task DownloadSelectedReleasesAsync()
    {
        await RunAsync(WorkflowState.Downloading, async () =>
        {
            var downloader = new ReleaseDownloader();
            var batch = BuildReleaseBatch(GetSelectedReleases());
            // Each release downloads its files into its own cache folder, with new diagnostics for
            // each call.
            await RunReleaseBatchAsync(batch, (item, progress) =>
                downloader.DownloadAsync(item.Files, GetReleaseCacheRoot(item.Release), progress, diagnostics: CreateDownloadDiagnostics()));

            // Once the batch finishes, every downloaded file counts as Verified. The unverified
            // permission is reset before the checks run again.
            _cacheChecks = batch
                .SelectMany(item => item.Files.Select(file => new CacheFileCheck(file, CacheFileStatus.Verified)))
                .ToArray();
            _allowUnverifiedCache = false;
            await RunAutomaticChecksAsync();
        });
    }
}
