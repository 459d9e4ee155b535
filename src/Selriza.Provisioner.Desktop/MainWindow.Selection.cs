/*
 * Which releases and modules are selected, kept in the settings file, and where each build keeps
 * its files inside the download folder.
 */
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The download folder itself holds the saved library copy and one subfolder per app.
    /// </summary>
    private string GetReleaseCacheRoot() => _settings.LibraryRoot;

    /// <summary>
    /// For example, app key "alpha" and release id "r1" give &lt;download folder&gt;/alpha/r1.
    /// </summary>
    private string GetReleaseCacheRoot(LearningHubRelease release) =>
        Path.Combine(GetReleaseCacheRoot(), release.App.Key, release.Id);

    private LearningHubRelease[] GetSelectedReleases() =>
        (_library?.Releases ?? []).Where(release => IsReleaseSelected(release.Id)).ToArray();

    /// <summary>
    /// A release is selected only when a settings entry exists for it with IsSelected true; a
    /// release with no entry is unselected.
    /// </summary>
    private bool IsReleaseSelected(string releaseId) =>
        _settings.ReleaseSelections.Any(item => item.ReleaseId == releaseId && item.IsSelected);

    private bool IsAppSelected() => GetSelectedReleases().Length > 0;

    private void SetReleaseSelection(string releaseId, bool selected)
    {
        // A release with no entry yet gets a fresh one. For an existing entry only IsSelected
        // changes, so its module choices survive a deselect and a later reselect.
        var selection = _settings.ReleaseSelections.FirstOrDefault(item => item.ReleaseId == releaseId)
            ?? new ProvisionerReleaseSelection { ReleaseId = releaseId };
        ReplaceReleaseSelection(selection with { IsSelected = selected });
    }

    private void ReplaceReleaseSelection(ProvisionerReleaseSelection selection)
    {
        // The old entry for the same release id is dropped and the new one appended, which leaves
        // one entry per id and moves it to the end. The settings are saved on every change.
        _settings = _settings with
        {
            ReleaseSelections =
            [
                .. _settings.ReleaseSelections.Where(item => item.ReleaseId != selection.ReleaseId),
                selection,
            ]
        };
        SaveSettings();
    }

    private string[] GetSelectedModuleIds() => _selectedRelease is null ? [] : GetSelectedModuleIds(_selectedRelease);

    private string[] GetSelectedModuleIds(string releaseId) =>
        _library?.Releases.FirstOrDefault(release => release.Id == releaseId) is { } release
            ? GetSelectedModuleIds(release)
            : [];

    /// <summary>A release whose modules were never configured counts all its modules.</summary>
    private string[] GetSelectedModuleIds(LearningHubRelease release)
    {
        // Ids stored in settings that the release no longer has are ignored, and the result
        // follows the release's module order.
        var selection = _settings.ReleaseSelections.FirstOrDefault(item => item.ReleaseId == release.Id);
        return release.Modules
            .Select(module => module.Id)
            .Where(id => selection is not { ModulesSelectionConfigured: true } ||
                         selection.ModuleIds.Contains(id, StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>The APK and shared files, and the files of the selected modules.</summary>
    private LearningHubFile[] GetSelectedRemoteFiles(LearningHubRelease release)
    {
        var moduleIds = GetSelectedModuleIds(release).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files with a null ModuleId are included whatever modules are chosen.
        return release.Files.Where(file => file.ModuleId is null || moduleIds.Contains(file.ModuleId)).ToArray();
    }

    private void TrackDownloadRate(DownloadProgress progress)
    {
        // Rate samples are taken only while the stage is exactly "Downloading", so other stages do
        // not skew the estimate.
        if (progress.Stage == "Downloading")
        {
            _downloadRateEstimator.AddSample(progress.CompletedBytes, DateTimeOffset.Now);
        }
    }

    private void TrackInstallTransferRate(InstallProgress progress)
    {
        // Likewise, only the "Copying content" stage feeds the install transfer-rate estimate.
        if (progress.Stage == "Copying content")
        {
            _installRateEstimator.AddSample(progress.CompletedBytes, DateTimeOffset.Now);
        }
    }
}
