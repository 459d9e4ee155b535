/*
 * Runs the install for one selected release over ADB on the chosen headset serial, then finishes
 * the run. The transport applies the execution plan for the selected release with the loaded
 * manifest, removes any apps chosen for removal, requests shared storage access and writes
 * analytics state, and only then saves settings, releases the protected ADB session and moves to
 * Done. It expects _selectedSerial and _manifest to be set before it is called.
 */
using System;
using System.Buffers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    private async Task InstallSelectedCoreAsync()
    {
        var runner = CreateAdbRunner();
        var transport = new AdbHeadsetTransport(runner, _selectedSerial!)
        {
            InstallApk = _installApk
        };
        // Reports go to HandleInstallProgress, which posts them to the UI thread.
        var progress = new Progress<InstallProgress>(HandleInstallProgress);
        await transport.InstallAsync(_manifest!, GetApp().SourceRoot, GetExecutionPlan(_selectedRelease?.Id, null), progress);
        await RemoveSelectedAppsAsync(transport, progress);

        // A synthetic one-step progress entry is set directly, because the storage check below
        // does not report progress through the transport.
        _installProgress = new InstallProgress("Allowing shared storage", $"Allowing shared analytics storage for {_manifest!.PackageId}", null, 1, 1, 0L, 0L);
        UpdateInstallStageText();
        UpdateInstallProgressView();
        // The outcome is stored for later display; analytics state is written only when one has
        // been prepared.
        _sharedStorageAccessStatus = await CheckSharedStorageAccessAsync(transport, _manifest!.PackageId);
        if (_analyticsState is not null)
        {
            await transport.WriteAnalyticsStateAsync(_analyticsState);
        }

        SaveSettings();
        await ReleaseProtectedAdbAsync();
        SetState(WorkflowState.Done);
    }
}
