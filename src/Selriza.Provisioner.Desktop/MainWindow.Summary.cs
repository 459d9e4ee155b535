/*
 * Builds the multi-line summary text and the primary button's label and enabled state from the
 * window's current workflow fields. GetSummary has two shapes. With more than one deployment
 * target queued it gives a five-line batch summary. Otherwise it gives a seven-line summary of the
 * selected app, local files, headset, app, shared storage, install plan and cleanup. Both shapes
 * end with the line from GetCleanupSummary, and the button methods branch on _state plus offline
 * mode, app selection or analytics input.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Analytics;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    private string GetSummary()
    {
        // With several targets, only the first target's preflight feeds the headset line, and
        // module counts are added across targets.
        if (_deploymentTargets.Count > 1)
        {
            var checkedFiles = _deploymentTargets.Sum(target => target.Manifest.Files.Count);
            // Copy size is every plan's transfer bytes plus the android_apk file sizes of targets
            // that install the APK. For example, plans of 100 and 0 bytes plus a 40-byte APK on
            // the second target give 140.
            var totalTransferBytes = _deploymentTargets.Sum(target => target.Plan.TransferBytes) +
                _deploymentTargets.Where(target => target.InstallApk).Sum(target =>
                    target.Manifest.Files.Where(file => file.Target == "android_apk").Sum(file => file.SizeBytes));
            var selectedModules = _deploymentTargets.Sum(target => GetSelectedModuleIds(target.Release).Length);
            var cleanupSummary = GetCleanupSummary();
            return
                $"{_deploymentTargets.Count:N0} apps selected - {selectedModules:N0} modules selected{Environment.NewLine}" +
                $"Files: {checkedFiles:N0} checked across separate app folders{Environment.NewLine}" +
                $"Headset: {_deploymentTargets[0].Preflight.Model} ({_deploymentTargets[0].Preflight.Serial}){Environment.NewLine}" +
                $"Install: {(totalTransferBytes == 0 ? "no content copy needed" : FormatBytes(totalTransferBytes) + " to copy")}{Environment.NewLine}" +
                cleanupSummary;
        }

        // Without a catalog, the name and version come from settings; with one, the line depends
        // on whether an app is selected.
        var selectedSummary = _catalog is null
            ? $"{_settings.DisplayName} - {_settings.Version}"
            : IsAppSelected()
                ? $"{_catalog.DisplayName}: {GetSelectedModuleIds().Length} of {_catalog.Modules.Count} modules selected"
                : "No app selected";
        // Checks run in order: not checked yet, then empty manifest, then missing or failed
        // counts. Only when all pass does the count and byte total come from _manifest, falling
        // back to 0 when it is null.
        var localChecksSummary = _localSummary is null
            ? "Files: not checked yet"
            : _localSummary.TotalFiles is 0
                ? "Files: empty manifest"
            : _localSummary.Missing > 0 || _localSummary.Failed > 0
                ? $"Files: {_localSummary.Missing:N0} missing, {_localSummary.Failed:N0} failed"
                : $"Files: present ({_manifest?.Files.Count ?? 0:N0} files, {FormatBytes(_manifest?.Files.Sum(file => file.SizeBytes) ?? 0)})";
        // The suffix records that the user chose to go on with unvalidated files, worded by
        // offline mode.
        if (_allowUnverifiedCache)
            localChecksSummary += _offlineMode
                ? " (offline; freshness and fingerprints unconfirmed)"
                : " (continuing without validation)";
        var headsetSummary = _preflight is null
            ? "Headset: not checked yet"
            : $"Headset: {_preflight.Model} ({_preflight.Serial})";
        // An installed APK detail wins over the plain installed flag, which wins over whether this
        // update includes the APK.
        var appSummary = _preflight is null
            ? "App: not checked yet"
            : !IsAppSelected()
                ? "App: no app selected"
            : _preflight.InstalledApk is not null
                ? $"App: {_preflight.InstalledApk.Detail}"
                : _preflight.PackageInstalled
                    ? "App: already installed"
                    : _installApk
                        ? "App: included"
                        : "App: not installed";
        // A null status means shared storage has not been checked yet.
        var sharedStorageSummary = _sharedStorageAccessStatus ?? "Shared storage: will be checked during this update";
        var installSummary = _installPlan is null
            ? "Install: not planned yet"
            : _installPlan.TransferBytes == 0
                ? $"Install: no content copy needed"
                : $"Install: {FormatBytes(_installPlan.TransferBytes)} to copy";
        var cleanupSummaryLine = GetCleanupSummary();

        return
            $"{selectedSummary}{Environment.NewLine}" +
            $"{localChecksSummary}{Environment.NewLine}" +
            $"{headsetSummary}{Environment.NewLine}" +
            $"{appSummary}{Environment.NewLine}" +
            $"{sharedStorageSummary}{Environment.NewLine}" +
            $"{installSummary}{Environment.NewLine}" +
            cleanupSummaryLine;
    }

    /// <summary>
    /// Checks in this order: nothing found, all found items kept, or the selected count with their
    /// summed size.
    /// </summary>
    private string GetCleanupSummary()
    {
        var candidates = GetCleanupCandidates();
        var selected = SelectedCleanupCandidates();
        if (candidates.Length == 0)
            return "Extra content: none found";
        if (selected.Length == 0)
            return $"Not selected: {candidates.Length:N0} item(s) found, all kept";
        return $"Remove: {selected.Length:N0} item(s) selected ({FormatBytes(selected.Sum(item => item.SizeBytes))})";
    }

    /// <summary>
    /// In ReadyToMark the label is Remove Selected when any cleanup item is selected. States not
    /// listed read Please Wait.
    /// </summary>
    private string GetPrimaryButtonText() => _state switch
    {
        WorkflowState.ChooseFolder => "Choose Folder",
        WorkflowState.Browse => "Continue",
        WorkflowState.CacheNeedsDownload => _offlineMode ? "Files Unavailable Offline" : "Download Needed Files",
        WorkflowState.LocalIssue => "Check Again",
        WorkflowState.ConnectHeadset => "Check Again",
        WorkflowState.HeadsetIssue => "Check Again",
        WorkflowState.ReadyToMark => SelectedCleanupCandidates().Length switch
        {
            0 => "Mark Headset Ready",
            _ => "Remove Selected",
        },
        WorkflowState.ReviewHeadset => "Continue to Analytics",
        WorkflowState.AnalyticsSetup => "Continue to Update",
        WorkflowState.ReadyToInstall => "Start Update",
        _ => "Please Wait",
    };

    /// <summary>
    /// Analytics setup needs loading finished and a non-blank tenant code and headset ID.
    /// </summary>
    private bool IsPrimaryEnabled()
    {
        if (_state == WorkflowState.AnalyticsSetup)
            return !_analyticsSetupLoading &&
                   !string.IsNullOrWhiteSpace(GetEnteredTenantCode()) &&
                   !string.IsNullOrWhiteSpace(HeadsetIdTextBox.Text);

        // Because && binds tighter than ||, CacheNeedsDownload is enabled only online and Browse
        // only with an app selected. The other listed states are always enabled here.
        return _state is WorkflowState.ChooseFolder or WorkflowState.LocalIssue or WorkflowState.ConnectHeadset or WorkflowState.HeadsetIssue or WorkflowState.ReadyToMark or WorkflowState.ReviewHeadset or WorkflowState.ReadyToInstall ||
               _state is WorkflowState.CacheNeedsDownload && !_offlineMode ||
               _state is WorkflowState.Browse && IsAppSelected();
    }
}
