/*
 * Installs several checked apps on the one selected headset in turn, and replaces the ADB in use
 * with newly downloaded Platform Tools. InstallSelectedAppsAsync runs each app's execution plan
 * through its own transport and rescales that app's progress into one batch-wide count. Once every
 * app is done it removes the apps chosen for cleanup, writes back any kept analytics state, saves
 * settings, releases the protected adb server and moves to Done. InstallAdbUpdate downloads the
 * tools and stops the running adb server. It records the new executable in settings and the
 * process environment, then inspects the environment again and fails unless the new client is the
 * one now reported.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// batchTotalItems and transferBytes are the sums of every entry in batchWork. The running
    /// offsets let each app's own counts be shown as one continuous batch bar. For example, with
    /// apps of 10 and 5 items, the second app reporting 3 items shows as 13 of 15.
    /// </summary>
    private async Task InstallSelectedAppsAsync(BatchInstallWork[] batchWork, int batchTotalItems, long transferBytes)
    {
        var adb = CreateAdbRunner();
        var output = new List<string>();
        long completedBytes = 0;
        int completedItems = 0;
        foreach (var work in batchWork)
        {
            var workByteOffset = completedBytes;
            var workItemOffset = completedItems;
            var target = work.Target;
            // InstallApk comes from the headset check. It is true there unless the installed APK
            // matched the local one or there was no local APK.
            var transport = new AdbHeadsetTransport(adb, _selectedSerial!) { InstallApk = target.InstallApk };
            _activeInstallReleaseId = target.Release.Id;
            _installProgress = new InstallProgress(
                "Updating app",
                target.App.DisplayName,
                null,
                workItemOffset,
                batchTotalItems,
                workByteOffset,
                transferBytes);
            UpdateInstallStageText();
            UpdateInstallProgressView();
            RenderInstallMap();
            // Each report is posted to the UI thread, because the handler both writes window
            // fields and redraws controls.
            var progress = new Progress<InstallProgress>(item => Dispatcher.UIThread.Post(() =>
            {
                // The app's counts are added to the offsets of the apps already finished and
                // capped at the batch totals, so a report can never show more than 100%.
                var reported = item with
                {
                    Message = $"{target.App.DisplayName}: {item.Message}",
                    CompletedItems = Math.Min(batchTotalItems, workItemOffset + item.CompletedItems),
                    TotalItems = batchTotalItems,
                    CompletedBytes = Math.Min(transferBytes, workByteOffset + item.CompletedBytes),
                    TotalBytes = transferBytes
                };
                _installProgress = reported;
                _installProgressUpdatedAt = DateTimeOffset.Now;
                // The tracker gets the raw per-app item and the release id, not the rescaled copy.
                TrackInstallProgress(item, target.Release.Id, target.Plan);
                TrackInstallTransferRate(reported);
                UpdateInstallStageText();
                UpdateInstallProgressView();
                RenderInstallMap();
            }));
            await transport.InstallAsync(target.Manifest, target.App.SourceRoot, work.Plan, progress);
            // A refused shared-storage grant does not stop the batch. The helper returns warning
            // text instead of throwing, and the texts are later joined into one status line.
            output.Add(await CheckSharedStorageAccessAsync(transport, target.Manifest.PackageId) ?? "");
            // The offsets move on by the planned totals of this work item, not by the last
            // reported values. The next app therefore starts exactly where this one was planned to
            // end.
            completedBytes += work.TotalBytes;
            completedItems += work.TotalItems;
        }
        var headsetTransport = new AdbHeadsetTransport(adb, _selectedSerial!);
        // Cleanup removals run only after every app has been installed. Their progress is pinned
        // at the full batch totals, so the bar stays complete while removal messages are shown.
        await RemoveSelectedAppsAsync(headsetTransport, new Progress<InstallProgress>(item => Dispatcher.UIThread.Post(() =>
        {
            _installProgress = item with { CompletedItems = batchTotalItems, TotalItems = batchTotalItems, CompletedBytes = transferBytes, TotalBytes = transferBytes };
            _installProgressUpdatedAt = DateTimeOffset.Now;
            UpdateInstallStageText();
            UpdateInstallProgressView();
        })));
        // _analyticsState is only set once the analytics step has read or kept a setup. It is
        // written a single time, after all apps and removals.
        if (_analyticsState is not null)
        {
            await headsetTransport.WriteAnalyticsStateAsync(_analyticsState);
        }

        SaveSettings();
        _sharedStorageAccessStatus = string.Join(" ", output);
        _appInstallCompleted = true;
        _activeInstallReleaseId = null;
        // The protected adb session is released before the state changes to Done.
        await ReleaseProtectedAdbAsync();
        SetState(WorkflowState.Done);
    }
    /// <summary>
    /// The method is async void because a button click starts it. Every failure is caught inside,
    /// and the method returns at once when a workflow step or another update is already running.
    /// </summary>
    private async void InstallAdbUpdate()
    {
        if (IsBusy || _adbUpdateInstalling)
            return;
        _adbUpdateInstalling = true;
        _adbUpdateStatus = "Preparing ADB update...";
        // The status starts as the failure text and is only replaced once the switch has been
        // confirmed. Any early exit therefore leaves a failure message.
        var finalStatus = "ADB update did not finish.";
        UpdateView();
        try
        {
            var installer = new PlatformToolsInstaller();
            var progress = new Progress<PlatformToolsInstallProgress>(HandlePlatformToolsProgress);
            var installation = await installer.InstallLatestAsync(GetPlatformToolsInstallRoot(), PlatformToolsInstaller.GetCurrentHost(), progress);
            // Stopping the old server is best effort. Any error from releasing the protected
            // session or from kill-server is ignored, and the update goes on.
            try
            {
                await ReleaseProtectedAdbAsync();
                var runner = new AdbCommandRunner();
                await runner.RunAsync("kill-server", TimeSpan.FromSeconds(10));
            }
            catch
            {
            }
            _settings = _settings with
            {
                ManagedAdbPath = installation.AdbPath,
                LatestStablePlatformToolsVersion = installation.Version.ToString(),
                PlatformToolsVersionCheckedAtUtc = DateTimeOffset.UtcNow
            };
            SaveSettings();
            // The variable is set for this process only. ApplyManagedAdbPath sets the same
            // variable at start-up from the saved ManagedAdbPath.
            Environment.SetEnvironmentVariable("SELRIZA_ADB", installation.AdbPath, EnvironmentVariableTarget.Process);
            ConfigureAdbSession();
            _latestStablePlatformToolsVersion = installation.Version;
            _platformToolsReleaseCheckNote = null;
            _adbUpdateStatus = $"Switching to ADB {installation.Version} and reconnecting...";
            UpdateView();
            await RefreshEnvironmentAsync();
            // The switch only counts as done when the inspected client reports the installed
            // version and its path is the same executable as the one installed. Otherwise the
            // catch below reports a failure.
            if (_adbEnvironment?.ClientVersion != installation.Version
                || !AreSameExecutable(_adbEnvironment.ClientPath, installation.AdbPath))
                throw new IOException("The downloaded ADB package was prepared, but the app could not switch to the managed ADB executable.");
            finalStatus = $"ADB {installation.Version} installed and ready.";
        }
        catch (Exception ex)
        {
            finalStatus = "ADB update failed. Open Details for the error.";
            // The full exception text goes into the release-check note, which BuildDetails prints,
            // and the Details box is opened.
            _platformToolsReleaseCheckNote = $"ADB update failed: {ex}";
            DetailsBox.IsVisible = true;
        }
        finally
        {
            _adbUpdateInstalling = false;
            _adbUpdateStatus = finalStatus;
            UpdateView();
        }
    }
}
