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
        var transport = new AdbHeadsetTransport(runner, _selectedSerial)
        {
            InstallApk = _installApk
        };
        var progress = new Progress<InstallProgress>(progress =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                _installProgress = progress;
                _installProgressUpdatedAt = DateTimeOffset.Now;
                TrackInstallProgress(progress, _selectedRelease?.Id, _installPlan);
                TrackInstallTransferRate(progress);
                UpdateInstallStageText();
                UpdateInstallProgressView();
                RenderInstallMap();
            });
        });
        await transport.InstallAsync(_manifest!, GetApp().SourceRoot, GetExecutionPlan(_selectedRelease?.Id, null), progress);
        await RemoveSelectedAppsAsync(transport, progress);

        _installProgress = new InstallProgress("Allowing shared storage", $"Allowing shared analytics storage for {_manifest!.PackageId}", null, 1, 1, 0L, 0L);
        UpdateInstallStageText();
        UpdateInstallProgressView();
        try
        {
            var accessResult = await transport.GrantSharedStorageAccessAsync(_manifest!.PackageId);
            _sharedStorageAccessStatus = $"Shared analytics storage allowed for {accessResult.PackageId}.";
        }
        catch (Exception ex)
        {
            _sharedStorageAccessStatus = $"Warning: shared analytics storage was not allowed for {_manifest!.PackageId}. {ex.Message}";
        }
        await ReleaseProtectedAdbAsync();
        SetState(WorkflowState.Done);
    }
}
