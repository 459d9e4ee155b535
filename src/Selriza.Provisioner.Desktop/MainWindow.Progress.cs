/*
 * Feeds progress reports from ADB platform-tools updates and headset installs into the window's
 * state, marshalling install reports onto the UI thread before the tracking and rendering methods
 * run.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The headset connection cue runs for 4.6 seconds and is redrawn every 80 ms, about 57 frames.
    /// </summary>
    private static readonly TimeSpan HeadsetConnectionCueDuration = TimeSpan.FromSeconds(4.6);
    private static readonly TimeSpan HeadsetConnectionCueInterval = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// Reports are dropped unless an ADB update is installing. When a total size is known the
    /// status reads as "&lt;message&gt; &lt;received&gt; of &lt;total&gt;"; otherwise only the
    /// message is shown.
    /// </summary>
    private void HandlePlatformToolsProgress(Core.Adb.PlatformToolsInstallProgress item)
    {
        if (!_adbUpdateInstalling)
        {
            return;
        }

        _adbUpdateStatus = item.TotalBytes > 0
            ? $"{item.Message} {FormatBytes(item.BytesReceived)} of {FormatBytes(item.TotalBytes)}"
            : item.Message;
        UpdateView();
    }

    private void HandleInstallProgress(InstallProgress progress)
    {
        // Each report is posted to the UI thread, because the tracking and rendering calls below
        // touch window state and controls.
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
    }

    private int SelectedModuleCount(DeploymentTarget target)
    {
        return GetSelectedModuleIds(target.Release).Length;
    }

    internal static int CountAndroidContentFiles(ReleaseManifest manifest)
    {
        // Counts only manifest files whose Target is exactly "android_content", compared
        // case-sensitively.
        return manifest.Files.Count(file => file.Target == "android_content");
    }
}
