/*
 * Drives the move from a selected library through cache checks and downloads to the headset
 * install. CheckSelectedReleasesCacheAsync decides whether to download, verify the cache or stop
 * for confirmation. Verification then leads into the headset checks. InstallAsync and
 * InstallBatchAsync both stop at the confirmation overlay until ConfirmUpdateClicked calls them
 * again with _installConfirmed set. RunAsync wraps every busy step. It counts nesting, resets
 * progress tracking, records failures and picks the failure state. The remaining helpers choose
 * the single ready headset, enforce a storage reserve, find unselected apps on the headset for
 * cleanup, and turn progress reports into view updates.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// With no library folder, or any missing cache folder, verification is skipped. Offline, every
    /// selected file is marked Missing and the flow stops for download. Online, the download starts
    /// right away.
    /// </summary>
    private async Task CheckSelectedReleasesCacheAsync()
    {
        var selectedReleases = GetSelectedReleases();
        if (selectedReleases.Length == 0)
        {
            throw new InvalidOperationException("Choose at least one app first.");
        }

        if (string.IsNullOrWhiteSpace(_settings.LibraryRoot) ||
            selectedReleases.Any(release => !Directory.Exists(GetReleaseCacheRoot(release))))
        {
            _allowUnverifiedCache = false;
            if (_offlineMode)
            {
                _cacheChecks = selectedReleases
                    .SelectMany(release => GetSelectedRemoteFiles(release)
                        .Select(file => new CacheFileCheck(file, CacheFileStatus.Missing)))
                    .ToArray();
                ConfirmUnverifiedCacheCheckBox.IsChecked = false;
                SetState(WorkflowState.CacheNeedsDownload);
                return;
            }

            await DownloadSelectedReleasesAsync();
            return;
        }

        // Every selected file is checked in the cache. Only when all are Verified does the flow go
        // on to the headset checks, which start a nested RunAsync inside this one.
        await RunAsync(WorkflowState.CheckingCache, async () =>
        {
            var downloader = new ReleaseDownloader();
            var checks = new List<CacheFileCheck>();
            await RunReleaseBatchAsync(BuildReleaseBatch(selectedReleases), async (item, progress) =>
                checks.AddRange(await downloader.CheckAsync(item.Files, GetReleaseCacheRoot(item.Release), progress)));

            _cacheChecks = checks;
            _installProgress = null;
            // All returns true for an empty list, so releases with no selected files let the flow
            // go on to the headset checks.
            if (_cacheChecks.All(item => item.Status == CacheFileStatus.Verified))
            {
                _allowUnverifiedCache = false;
                await RunAutomaticChecksAsync();
                return;
            }

            // Any unverified file resets the unverified-cache allowance and unticks the
            // confirmation box, so the user has to confirm again.
            _allowUnverifiedCache = false;
            ConfirmUnverifiedCacheCheckBox.IsChecked = false;
            SetState(WorkflowState.CacheNeedsDownload);
        });
    }

    /// <summary>
    /// Releases with no selected files are left out, so the batch only steps through apps with
    /// something to check or download.
    /// </summary>
    private ReleaseBatchItem[] BuildReleaseBatch(IEnumerable<LearningHubRelease> releases) =>
        releases
            .Select(release => new ReleaseBatchItem(release, GetSelectedRemoteFiles(release)))
            .Where(item => item.Files.Count > 0)
            .ToArray();

    /// <summary>Runs one step per app, with progress that counts across the whole batch.</summary>
    private async Task RunReleaseBatchAsync(
        ReleaseBatchItem[] batch,
        Func<ReleaseBatchItem, IProgress<DownloadProgress>, Task> step)
    {
        // The totals cover the whole batch. Each step gets an aggregate progress seeded with what
        // earlier steps completed. For example, with apps of 300 MB and 100 MB, the second app
        // starts its bar at 300 of 400 MB.
        var batchBytes = batch.Sum(item => item.TotalBytes);
        var batchFiles = batch.Sum(item => item.Files.Count);
        long completedBytes = 0;
        var completedFiles = 0;

        for (var index = 0; index < batch.Length; index++)
        {
            var appPosition = batch.Length > 1 ? $" ({index + 1} of {batch.Length})" : string.Empty;
            var progress = new AggregateDownloadProgress(
                CreateLibraryProgress(batch[index].Release, appPosition),
                completedBytes,
                batchBytes,
                completedFiles,
                batchFiles);
            await step(batch[index], progress);

            // The offsets move on by the planned totals once the step returns, whatever the step
            // last reported.
            completedBytes += batch[index].TotalBytes;
            completedFiles += batch[index].Files.Count;
        }
    }

    private IProgress<DownloadProgress> CreateLibraryProgress(
        LearningHubRelease release,
        string appPosition = "") => new Progress<DownloadProgress>(item =>
            Dispatcher.UIThread.Post(() =>
            {
                TrackDownloadRate(item);
                // The reported path is matched exactly, case included, against the release's files
                // to find the module being worked on.
                var file = item.RelativePath is null
                    ? null
                    : release.Files.FirstOrDefault(candidate => string.Equals(
                        candidate.RelativePath,
                        item.RelativePath,
                        StringComparison.Ordinal));
                var moduleName = file?.ModuleId is null
                    ? null
                    : release.Modules.FirstOrDefault(candidate => candidate.Id == file.ModuleId)?.DisplayName;
                // Files without a known module are named "App" when their kind is apk, and "Shared
                // app files" otherwise, including when there is no path.
                moduleName ??= file?.FileKind == "apk" ? "App" : "Shared app files";
                // Downloading and Checking get readable text. Any other stage shows its name, with
                // the file name when there is a path.
                var stageText = item.Stage switch
                {
                    "Downloading" => $"{moduleName} is not stored locally - downloading {System.IO.Path.GetFileName(item.RelativePath)}",
                    "Checking" => $"Checking local {moduleName}",
                    _ => item.RelativePath is null ? item.Stage : $"{item.Stage}: {System.IO.Path.GetFileName(item.RelativePath)}"
                };
                _installProgress = new InstallProgress(
                    item.Stage,
                    $"{release.App.DisplayName}{appPosition}: {stageText}",
                    item.RelativePath,
                    item.CompletedFiles,
                    item.TotalFiles,
                    item.CompletedBytes,
                    item.TotalBytes);
                UpdateView();
            }));

    /// <summary>
    /// Keeps only the newest 40 range-request diagnostics, dropping the oldest as new ones arrive.
    /// </summary>
    private IProgress<DownloadDiagnostic> CreateDownloadDiagnostics() =>
        new Progress<DownloadDiagnostic>(item =>
            Dispatcher.UIThread.Post(() =>
            {
                _downloadDiagnostics.Enqueue(item);
                while (_downloadDiagnostics.Count > 40)
                {
                    _downloadDiagnostics.Dequeue();
                }
            }));

    /// <summary>
    /// Never throws. A failed grant becomes warning text, so one app's refusal cannot stop an
    /// install.
    /// </summary>
    private static async Task<string?> CheckSharedStorageAccessAsync(
        AdbHeadsetTransport transport,
        string packageId)
    {
        try
        {
            var result = await transport.GrantSharedStorageAccessAsync(packageId);
            return $"Shared analytics storage allowed for {result.PackageId}.";
        }
        catch (Exception ex)
        {
            return $"Warning: shared analytics storage was not allowed for {packageId}. {ex.Message}";
        }
    }

    private async Task InstallAsync()
    {
        // _deploymentTargets is only filled when the check found more than one app, so this is the
        // batch path.
        if (_deploymentTargets.Count > 1)
        {
            await InstallBatchAsync();
            return;
        }

        // When the check's results are missing, the checks are run again instead of installing.
        if (_manifest is null || _installPlan is null || _selectedSerial is null)
        {
            await RunAutomaticChecksAsync();
            return;
        }

        var selectedCleanup = SelectedCleanupCandidates();
        // Confirmation is only needed when something will be copied or removed. The first call
        // shows the overlay and returns; ConfirmUpdateClicked then calls this method again with
        // the flag set.
        if (_installPlan.TransferBytes > 0 || selectedCleanup.Length > 0)
        {
            if (!_installConfirmed)
            {
                UpdateConfirmationText.Text = BuildUpdateConfirmationText(
                    1,
                    _installPlan.TransferBytes,
                    selectedCleanup);
                UpdateConfirmationOverlay.IsVisible = true;
                return;
            }
        }

        // The flag is cleared before work starts, so the next update asks again.
        _installConfirmed = false;
        UpdateConfirmationOverlay.IsVisible = false;

        await RunAsync(WorkflowState.Installing, async () =>
        {
            // _preflight is expected to be set with _installPlan by the headset check. The storage
            // check uses the full plan's transfer size.
            EnsureHeadsetHasStorage(_preflight!, _installPlan.TransferBytes);
            await InstallSelectedCoreAsync();
        });
    }

    private async Task InstallBatchAsync()
    {
        if (_deploymentTargets.Count == 0 || _selectedSerial is null)
        {
            await RunAutomaticChecksAsync();
            return;
        }

        // Each app's plan is filtered down to the cleanup the user chose. Counts and sizes are
        // taken from these filtered plans.
        var batchWork = _deploymentTargets
            .Select(target =>
            {
                var plan = GetExecutionPlan(target.Release.Id, target.Plan);
                return new BatchInstallWork(target, plan, plan.TransferBytes, plan.Actions.Count);
            })
            .ToArray();
        var transferBytes = batchWork.Sum(item => item.TotalBytes);
        var batchTotalItems = batchWork.Sum(item => item.TotalItems);
        var selectedCleanup = SelectedCleanupCandidates();
        if (transferBytes > 0 || selectedCleanup.Length > 0)
        {
            if (!_installConfirmed)
            {
                UpdateConfirmationText.Text = BuildUpdateConfirmationText(
                    _deploymentTargets.Count,
                    transferBytes,
                    selectedCleanup);
                UpdateConfirmationOverlay.IsVisible = true;
                return;
            }
        }

        _installConfirmed = false;
        UpdateConfirmationOverlay.IsVisible = false;

        await RunAsync(WorkflowState.Installing, async () =>
        {
            // Every target was checked on the same headset, so the first one's preflight gives the
            // free storage for the whole batch.
            EnsureHeadsetHasStorage(_deploymentTargets[0].Preflight, transferBytes);
            await InstallSelectedAppsAsync(batchWork, batchTotalItems, transferBytes);
        });
    }

    private void CancelUpdateClicked(object? sender, RoutedEventArgs e)
    {
        _installConfirmed = false;
        UpdateConfirmationOverlay.IsVisible = false;
    }

    /// <summary>
    /// The method is async void because it handles a click. While a step is running the click is
    /// ignored; otherwise it marks the update as confirmed and starts the install.
    /// </summary>
    private async void ConfirmUpdateClicked(object? sender, RoutedEventArgs e)
    {
        if (IsBusy)
        {
            return;
        }

        UpdateConfirmationOverlay.IsVisible = false;
        _installConfirmed = true;
        await InstallAsync();
    }

    /// <summary>
    /// Defaults to the single-app plan, and returns an empty plan when there is none. Every action
    /// is kept except RemoveUnexpectedFile actions whose path the user did not select. For example,
    /// with two extra files and one selected, only that one removal is kept.
    /// </summary>
    private InstallPlan GetExecutionPlan(string? releaseId = null, InstallPlan? plan = null)
    {
        plan ??= _installPlan;
        if (plan is null)
        {
            return new InstallPlan(Array.Empty<InstallAction>());
        }

        var selectedPaths = SelectedCleanupActionPaths(releaseId);
        return new InstallPlan(plan.Actions
            .Where(action => action.Kind != InstallActionKind.RemoveUnexpectedFile || selectedPaths.Contains(action.RelativePath))
            .ToArray());
    }

    /// <summary>
    /// For example, 2 apps with bytes to copy and no cleanup gives "This will update 2 apps and
    /// copy …". Callers only call this when there is something to copy or remove, so the work list
    /// is never empty.
    /// </summary>
    private static string BuildUpdateConfirmationText(int appCount, long transferBytes, CleanupCandidate[] selectedCleanup)
    {
        var appText = appCount == 1 ? "this app" : $"{appCount:N0} apps";
        var work = new List<string>();
        if (transferBytes > 0)
        {
            work.Add($"copy {FormatBytes(transferBytes)}");
        }

        if (selectedCleanup.Length > 0)
        {
            work.Add("remove " + FormatCleanupSelection(selectedCleanup));
        }

        return $"This will update {appText} and {string.Join("; ", work)}. Keep the headset connected until the update finishes.";
    }

    private async Task RemoveSelectedAppsAsync(
        AdbHeadsetTransport transport,
        IProgress<InstallProgress> progress)
    {
        // Only candidates that carry an app to remove take part. InspectUnselectedAppsAsync
        // creates those. Each app is removed with its package and content folder.
        foreach (var candidate in SelectedCleanupCandidates().Where(candidate => candidate.AppToRemove is not null))
        {
            var app = candidate.AppToRemove!;
            await transport.RemoveAppAsync(
                app.PackageId,
                app.AndroidContentRoot,
                progress);
        }
    }

    /// <summary>
    /// _busyDepth counts nested runs, such as the headset checks started from within the cache
    /// check. On failure, adb is released and the error is kept for Details. A package validation
    /// error leads back to CacheNeedsDownload; any other failure leads to HeadsetIssue.
    /// </summary>
    private async Task RunAsync(WorkflowState stateWhileBusy, Func<Task> action)
    {
        _busyDepth++;
        _lastError = null;
        _failedDuringState = null;
        // The download rate estimate only restarts for a download, so other steps don't reset it.
        if (stateWhileBusy == WorkflowState.Downloading)
        {
            ResetDownloadRate();
        }

        if (UsesProgressPulse(stateWhileBusy))
        {
            ResetInstallRunProgress();
            StartInstallHeartbeat();
        }

        try
        {
            SetState(stateWhileBusy);
            await action();
        }
        catch (Exception ex)
        {
            await ReleaseProtectedAdbAsync();
            _lastError = ex.ToString();
            _failedDuringState = stateWhileBusy;
            DetailsBox.IsVisible = true;
            SetState(ex is ReleasePackageValidationException ? WorkflowState.CacheNeedsDownload : WorkflowState.HeadsetIssue);
        }
        finally
        {
            StopInstallHeartbeat();
            // Math.Max keeps the count from going below zero if the runs ever get out of step.
            _busyDepth = Math.Max(0, _busyDepth - 1);
            UpdateView();
        }
    }

    private void SetState(WorkflowState state)
    {
        _state = state;
        UpdateView();
    }

    private void ResetDownloadRate()
    {
        _downloadRateEstimator.Reset();
    }

    private void ResetHeadsetCheckProgress()
    {
        _checkedHeadsetFiles.Clear();
        _checkedHeadsetApps.Clear();
        _checkingAppKey = null;
        _unselectedAppCandidates.Clear();
        _cleanupRemovalIds.Clear();
    }

    /// <summary>
    /// Only devices whose state is "device" are usable, compared without regard to case. More than
    /// one throws. With none ready, an unauthorised or offline device throws guidance. Otherwise
    /// the result is null and the caller asks the user to connect.
    /// </summary>
    private static AdbDevice? GetSingleReadyDevice(IReadOnlyList<AdbDevice> devices)
    {
        var ready = devices.Where(device => string.Equals(device.State, "device", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (ready.Length > 1)
        {
            throw new InvalidOperationException($"More than one headset is connected ({string.Join(", ", ready.Select(device => device.Serial))}). Disconnect the headset you do not want to update.");
        }

        if (ready.Length == 1)
        {
            return ready[0];
        }

        var unauthorized = devices.FirstOrDefault(device => string.Equals(device.State, "unauthorized", StringComparison.OrdinalIgnoreCase));
        if (unauthorized is not null)
        {
            throw new InvalidOperationException($"Headset {unauthorized.Serial} has not authorised USB debugging. Put it on, accept the prompt, and choose Always allow from this computer.");
        }

        var offline = devices.FirstOrDefault(device => string.Equals(device.State, "offline", StringComparison.OrdinalIgnoreCase));
        if (offline is not null)
        {
            throw new InvalidOperationException($"Headset {offline.Serial} is visible but its ADB connection is offline. Reconnect the USB cable and keep the headset awake.");
        }

        return null;
    }

    private static void EnsureHeadsetHasStorage(HeadsetPreflightResult preflight, long transferBytes)
    {
        // Nothing is checked when there is nothing to copy or the free space is unknown.
        if (transferBytes <= 0 || preflight.AvailableBytes is not { } availableBytes)
        {
            return;
        }

        // checked makes an overflowing sum throw rather than wrap round to a small number.
        var requiredBytes = checked(transferBytes + HeadsetStorageReserveBytes);
        if (availableBytes < requiredBytes)
        {
            throw new InvalidOperationException($"The headset does not have enough free storage for this update. " +
                $"It needs {FormatBytes(requiredBytes)} including a 2 GB safety reserve, but only {FormatBytes(availableBytes)} is available.");
        }
    }

    private async Task InspectUnselectedAppsAsync(AdbHeadsetTransport transport)
    {
        _unselectedAppCandidates.Clear();
        // In offline mode no other apps are looked for, and the candidate list stays empty.
        if (_offlineMode)
        {
            return;
        }

        // Only one release per app key is inspected: the first of each group, after the selected
        // releases are taken out by id.
        var selectedIds = GetSelectedReleases().Select(release => release.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var releases = (_library?.Releases ?? Array.Empty<LearningHubRelease>())
            .Where(release => !selectedIds.Contains(release.Id))
            .GroupBy(release => release.App.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());

        foreach (var release in releases)
        {
            var app = GetApp(release);
            var presence = await transport.InspectAppAsync(app.PackageId, app.AndroidContentRoot);
            // Only apps that are present get a candidate, with id "app:" plus the release id. The
            // description depends on whether the package is installed or only its files are.
            if (presence.IsPresent)
            {
                _unselectedAppCandidates.Add(new CleanupCandidate(
                    "app:" + release.Id,
                    release.App.DisplayName,
                    presence.PackageInstalled ? "App not selected" : "App files not selected",
                    presence.ContentFileCount,
                    presence.ContentBytes,
                    [],
                    null,
                    app,
                    presence.PackageInstalled));
            }
        }
    }

    private IProgress<InstallProgress> CreateHeadsetCheckProgress(LearningHubRelease release, string appPosition = "") =>
        new Progress<InstallProgress>(progress =>
        {
            _checkingAppKey = release.App.Key;
            // A file only counts as checked when the message starts with "Checked" and a path came
            // with it. Other messages just update the progress text.
            if (progress.Message.StartsWith("Checked", StringComparison.OrdinalIgnoreCase) &&
                progress.RelativePath is { Length: > 0 } relativePath)
            {
                _checkedHeadsetFiles.Add(GetHeadsetCheckFileKey(release, relativePath));
            }

            _installProgress = progress with { Message = $"{release.App.DisplayName}{appPosition}: {progress.Message}" };
            UpdateInstallProgressView();
            RenderInstallMap();
        });
}
