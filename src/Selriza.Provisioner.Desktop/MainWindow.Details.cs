/*
 * Builds the plain-text report shown in the Details box from whatever the window currently holds,
 * and turns Learning Hub releases into the app definitions and catalogues used by checks and
 * installs. Each section of the report is only added when its field is set, so the report grows as
 * the workflow moves from library loading through checks to install. The helpers that map releases
 * read only the release and the cache root, and they don't change window state, except
 * LoadCatalog, which sets _catalog.
 */
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;
using Velopack;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The sections come in a fixed order: storage and mode, ADB, catalogue, fingerprint, local
    /// check, headset, plan, progress, download requests, then the last error.
    /// </summary>
    private string BuildDetails()
    {
        var details = new StringBuilder();
        details.AppendLine($"Download folder: {GetReleaseCacheRoot()}");
        details.AppendLine($"Offline mode: {(_offlineMode ? "yes" : "no")}");
        if (_offlineMode)
        {
            details.AppendLine($"Saved catalogue: {_offlineLibrarySavedAt?.ToLocalTime().ToString("g") ?? "not found"}");
            if (!string.IsNullOrWhiteSpace(_offlineReason))
                details.AppendLine($"Offline reason: {_offlineReason}");
        }
        // Without a selected release, the package and content folder come from the saved settings.
        details.AppendLine($"Package: {_selectedRelease?.App.PackageId ?? _settings.PackageId}");
        details.AppendLine($"Content folder: {_selectedRelease?.App.AndroidContentRoot ?? _settings.AndroidContentRoot}");

        details.AppendLine();
        details.AppendLine("Android tools:");
        // While a protected session is active, its private port is shown. Otherwise the shared
        // discovery port is shown.
        details.AppendLine(_adbSession?.IsActive == true
            ? $"ADB connection: protected Selriza server on localhost:{_adbSession.ServerPort} (exclusive headset access during this deployment)"
            : $"ADB connection: shared discovery server on localhost:{AdbDeploymentSession.SharedServerPort}");
        if (_adbEnvironment is null)
            details.AppendLine($"ADB: {(_adbEnvironmentError is null ? "checking" : "unavailable - " + _adbEnvironmentError)}");
        else
        {
            details.AppendLine($"ADB client: {_adbEnvironment.ClientVersion?.ToString() ?? "unknown"} ({_adbEnvironment.ClientPath})");
            details.AppendLine($"Latest stable Platform Tools: {_latestStablePlatformToolsVersion?.ToString() ?? "not checked"}");
            if (!string.IsNullOrWhiteSpace(_adbEnvironment.ServerPath))
            {
                details.AppendLine($"ADB server: {_adbEnvironment.ServerVersion?.ToString() ?? "unknown"} ({_adbEnvironment.ServerPath})");
                // The sharing note only appears outside a protected session, when the running
                // server is a different executable from the client. In that case another tool's
                // server is being shared.
                if (_adbSession?.IsActive != true && !AreSameExecutable(_adbEnvironment.ClientPath, _adbEnvironment.ServerPath))
                {
                    details.AppendLine($"ADB sharing: using the compatible server already provided by {GetAdbOwner(_adbEnvironment.ServerPath)}. No action is needed. If a headset stops connecting, close that tool and restart Selriza Deployment.");
                }
            }
            if (!string.IsNullOrWhiteSpace(_adbEnvironment.UsbBackend))
                details.AppendLine($"ADB USB backend: {_adbEnvironment.UsbBackend}");
        }
        if (!string.IsNullOrWhiteSpace(_platformToolsReleaseCheckNote))
            details.AppendLine(_platformToolsReleaseCheckNote);

        // Each recorded ADB recovery event is listed on its own line.
        if (_adbRecoveryHistory.Count > 0)
        {
            details.AppendLine();
            details.AppendLine("ADB connection events:");
            foreach (var recovery in _adbRecoveryHistory) details.AppendLine($"- {recovery}");
        }

        if (_catalog is not null)
        {
            details.AppendLine();
            details.AppendLine($"Catalogue: {_catalog.Modules.Count} modules, {FormatBytes(_catalog.TotalSizeBytes)} local");
            foreach (var module in _catalog.Modules)
                details.AppendLine($"- {module.DisplayName}: {module.FileCount} files, {FormatBytes(module.SizeBytes)}");
        }

        if (_manifest is not null)
        {
            details.AppendLine();
            details.AppendLine($"Release fingerprint: {_manifest.ManifestHash}");
        }
        if (_localSummary is not null)
        {
            details.AppendLine();
            details.AppendLine($"Local check: {_localSummary.Missing} missing, {_localSummary.Failed} failed, {_localSummary.Warnings} metadata-only checks");
            // At most 20 problem files are listed, and only those not UpToDate, which keeps the
            // report short on large releases.
            foreach (var file in _localSummary.Files.Where(static file => file.Status != VerificationStatus.UpToDate).Take(20))
                details.AppendLine($"{file.Status}: {file.RelativePath}");
        }

        if (_preflight is not null)
        {
            details.AppendLine();
            details.AppendLine($"Headset model: {_preflight.Model}");
            details.AppendLine($"Android SDK: {_preflight.AndroidSdk}");
            details.AppendLine($"Package installed: {YesNo(_preflight.PackageInstalled)}");
            if (_preflight.InstalledApk is not null)
            {
                details.AppendLine($"Installed APK: {_preflight.InstalledApk.Status} - {_preflight.InstalledApk.Detail}");
                if (!string.IsNullOrWhiteSpace(_preflight.InstalledApk.VersionName))
                    details.AppendLine($"Installed version: {_preflight.InstalledApk.VersionName} ({_preflight.InstalledApk.VersionCode ?? "unknown code"})");
            }
            details.AppendLine($"Content folder exists: {YesNo(_preflight.ContentRootExists)}");
            details.AppendLine($"Write test passed: {YesNo(_preflight.WriteProbePassed)}");
            // Battery and storage lines are only written when the preflight reported a value. An
            // unknown charging state adds no suffix.
            if (_preflight.BatteryLevel is { } batteryLevel)
                details.AppendLine($"Headset battery: {batteryLevel}%{(_preflight.IsCharging is true ? " (charging)" : _preflight.IsCharging is false ? " (not charging)" : "")}");
            if (_preflight.AvailableBytes is { } availableBytes)
                details.AppendLine($"Headset available storage: {FormatBytes(availableBytes)}");
            details.AppendLine(_preflight.FreeSpace);
            foreach (var warning in _preflight.Warnings)
            {
                // When this run is going to install the APK, the preflight's "not installed"
                // warning is expected, so it is shown as information instead.
                if (_installApk && warning.Contains("Package is not installed", StringComparison.OrdinalIgnoreCase))
                    details.AppendLine("Info: Package is not installed and will be installed by this run.");
                else
                    details.AppendLine($"Warning: {warning}");
            }
        }

        if (_installPlan is not null)
        {
            details.AppendLine();
            // Actions are counted by kind, and the groups are sorted by the kind's name so the
            // order stays the same between refreshes.
            foreach (var group in _installPlan.Actions.GroupBy(static action => action.Kind).OrderBy(static group => group.Key.ToString()))
                details.AppendLine($"{group.Key}: {group.Count()}");
            // At most 20 of the files marked for removal as unexpected are listed.
            foreach (var action in _installPlan.Actions.Where(static action => action.Kind == InstallActionKind.RemoveUnexpectedFile).Take(20))
                details.AppendLine($"Extra: {action.RelativePath} ({FormatBytes(action.SizeBytes)})");
        }

        if (_installProgress is not null)
        {
            details.AppendLine();
            details.AppendLine($"Last progress: {FormatInstallProgress(_installProgress)}");
            if (!string.IsNullOrWhiteSpace(_installProgress.RelativePath))
                details.AppendLine($"Current file: {_installProgress.RelativePath}");
        }

        if (_downloadDiagnostics.Count > 0)
        {
            details.AppendLine();
            details.AppendLine("Recent S3 range requests:");
            // The diagnostics queue keeps up to 40 entries, but only the newest 20 are printed.
            foreach (var diagnostic in _downloadDiagnostics.TakeLast(20))
            {
                var status = diagnostic.StatusCode is null ? "no response" : $"HTTP {diagnostic.StatusCode}";
                var speed = diagnostic.BytesPerSecond > 0 ? $"{FormatBytes((long)diagnostic.BytesPerSecond)}/s" : "no measured speed";
                var requestId = string.IsNullOrWhiteSpace(diagnostic.RequestId) ? "" : $" - request {diagnostic.RequestId}";
                // RangeEnd is treated as inclusive, so 1 is added to show where the range stops.
                // For example, a range of 0 to 1048575 is shown as ending at 1048576 bytes.
                details.AppendLine($"- {diagnostic.OccurredAt:HH:mm:ss} " +
                    $"{Path.GetFileName(diagnostic.RelativePath)} {FormatBytes(diagnostic.RangeStart)}-{FormatBytes(diagnostic.RangeEnd + 1)}, " +
                    $"attempt {diagnostic.Attempt}, {status}, {speed}, {diagnostic.Duration.TotalSeconds:0.00}s - {diagnostic.Outcome}{requestId}");
            }
        }

        if (!string.IsNullOrWhiteSpace(_lastError))
        {
            details.AppendLine();
            details.AppendLine("Last error:");
            details.AppendLine(_lastError);
        }

        return details.ToString();
    }

    /// <summary>
    /// Throws when no release is selected. The overload below builds the definition from the
    /// release and its cache folder.
    /// </summary>
    private AppDefinition GetApp()
        => GetApp(_selectedRelease ?? throw new InvalidOperationException("No Learning Hub app has been selected."));

    /// <summary>
    /// The arguments are positional, so their order has to follow AppDefinition's constructor.
    /// </summary>
    private AppDefinition GetApp(LearningHubRelease release)
        => new(release.App.Key, release.App.DisplayName, release.App.PackageId, GetReleaseCacheRoot(release),
            release.App.AndroidContentRoot, release.Build.Version, release.Build.Channel, release.App.Layout.ContentRoot);

    /// <summary>
    /// Clears the catalogue when nothing is selected, so BuildDetails leaves out its section.
    /// </summary>
    private void LoadCatalog()
    {
        if (_selectedRelease is null)
        {
            _catalog = null;
            return;
        }
        _catalog = BuildCatalog(_selectedRelease);
    }

    private ProvisionerAppCatalog BuildCatalog(LearningHubRelease release)
    {
        // Each module's size and file count are summed from the release files whose ModuleId
        // matches it. Files with no module count only toward the release totals passed below.
        var modules = release.Modules.Select(module =>
        {
            var files = release.Files.Where(file => file.ModuleId == module.Id).ToArray();
            return new ProvisionerModule(
                module.Id,
                module.DisplayName,
                module.Folder,
                "",
                true,
                files.Sum(static file => file.SizeBytes),
                files.Length);
        }).ToArray();
        // Whether the cache folder exists is read once, when the catalogue is built, and is not
        // refreshed later.
        var root = GetReleaseCacheRoot(release);
        return new ProvisionerAppCatalog(
            release.App.Key,
            release.App.DisplayName,
            release.Build.Version,
            root,
            Directory.Exists(root),
            release.Files.Sum(static file => file.SizeBytes),
            release.Files.Count,
            modules);
    }
}
