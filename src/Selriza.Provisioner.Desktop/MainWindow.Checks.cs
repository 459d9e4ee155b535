/*
 * The headset check: the selected releases are checked in local storage first, then the headset
 * behind the protected adb server is checked and compared with them, giving an install plan for
 * each app.
 */
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The whole check runs inside RunAsync. An exception leaves the Checking state, releases adb
    /// and shows the error.
    /// </summary>
    private async Task RunAutomaticChecksAsync()
    {
        await RunAsync(WorkflowState.Checking, async () =>
        {
            // Results from any earlier check are cleared first, so nothing carries over from a
            // previous run.
            ForgetHeadsetCheck();
            var manifests = new List<(LearningHubRelease Release, ReleaseManifest Manifest)>();
            var localResults = new List<FileVerificationResult>();
            foreach (var release in GetSelectedReleases())
            {
                var manifest = ReleaseManifest.FromRelease(release, GetSelectedRemoteFiles(release));
                // Every selected release is verified against its own cache folder. All file
                // results are pooled into one summary.
                localResults.AddRange((await LocalReleaseVerifier.VerifyAsync(manifest, GetReleaseCacheRoot(release))).Files);
                manifests.Add((release, manifest));
            }

            _localSummary = new VerificationSummary(localResults);
            // && binds tighter than ||. Missing files and an empty selection always stop here, but
            // failed files only stop the check when unverified cache has not been allowed.
            if (manifests.Count == 0 || _localSummary.Missing > 0 || _localSummary.Failed > 0 && !_allowUnverifiedCache)
            {
                SetState(WorkflowState.LocalIssue);
                return;
            }

            foreach (var (release, _) in manifests)
            {
                // Both validators throw on a bad package. RunAsync sends
                // ReleasePackageValidationException to CacheNeedsDownload rather than
                // HeadsetIssue.
                AndroidModulePackageValidator.EnsureValid(release, GetSelectedModuleIds(release));
                AndroidModulePackageValidator.EnsureLocalDescriptorsValid(release, GetSelectedModuleIds(release), GetReleaseCacheRoot(release));
            }

            // From here the protected adb server is held. It is released on the no-device path
            // below, by RunAsync on any exception, or later by the install.
            var adb = await AcquireProtectedAdbAsync();
            // GetSingleReadyDevice throws when several headsets are ready or when the only one
            // seen is unauthorised or offline. It returns null only when nothing usable is
            // attached.
            var device = GetSingleReadyDevice(await adb.ListDevicesAsync());
            if (device is null)
            {
                await ReleaseProtectedAdbAsync();
                SetHeadsetConnectionStatus(HeadsetConnectionState.Disconnected, "Headset: not connected");
                SetState(WorkflowState.ConnectHeadset);
                return;
            }

            _selectedSerial = device.Serial;
            var transport = new AdbHeadsetTransport(adb, device.Serial);
            // The headset check counts files over every selected app, so the progress runs as one
            // bar across all apps.
            var totalItems = manifests.Sum(item => CountAndroidContentFiles(item.Manifest));
            var completedItems = 0;
            var targets = new List<DeploymentTarget>();
            for (var index = 0; index < manifests.Count; index++)
            {
                var (release, manifest) = manifests[index];
                var app = GetApp(release);
                var apk = manifest.Files.FirstOrDefault(file => file.Target == "android_apk");
                // When the manifest has no android_apk file, the verifier gets an empty source
                // path.
                var installedApk = await new AdbInstalledApkVerifier(adb).VerifyAsync(
                    device.Serial,
                    app.PackageId,
                    apk is null ? "" : Path.Combine(app.SourceRoot, apk.SourceRelativePath));
                // The write probe is always run here. The with expression adds the APK
                // verification result to the preflight result.
                var preflight = await new AdbHeadsetPreflight(adb).RunAsync(device.Serial, app, writeProbe: true) with
                {
                    InstalledApk = installedApk
                };
                var appPosition = manifests.Count > 1 ? $" ({index + 1} of {manifests.Count})" : string.Empty;
                // The aggregate progress adds the items already checked in earlier apps to this
                // app's own counts.
                var inventory = await transport.ListFilesAsync(
                    manifest,
                    new AggregateHeadsetCheckProgress(CreateHeadsetCheckProgress(release, appPosition), completedItems, totalItems));
                completedItems += CountAndroidContentFiles(manifest);
                _checkedHeadsetApps.Add(release.App.Key);
                // The final argument sets InstallApk. It is true unless the headset's APK matched,
                // or there was no source APK to compare.
                targets.Add(new DeploymentTarget(
                    release,
                    app,
                    BuildCatalog(release),
                    manifest,
                    preflight,
                    new InstallPlanner().CreatePlan(manifest, inventory),
                    installedApk.Status is not (InstalledApkVerificationStatus.Match or InstalledApkVerificationStatus.NoSourceApk)));
            }

            // Unselected apps on the headset are looked for before the first target's values are
            // copied into the single-app fields. _deploymentTargets is only filled when there is
            // more than one target, which is how InstallAsync later picks the batch path.
            await InspectUnselectedAppsAsync(transport);
            (_selectedRelease, _, _catalog, _manifest, _preflight, _installPlan, _installApk) = targets[0];
            if (targets.Count > 1)
            {
                _deploymentTargets.AddRange(targets);
            }

            // When no app has bytes to copy or an APK to install, the flow skips review and goes
            // straight to ReadyToMark.
            SetState(targets.All(target => target.Plan.TransferBytes == 0 && !target.InstallApk)
                ? WorkflowState.ReadyToMark
                : WorkflowState.ReviewHeadset);
        });
    }

    /// <summary>Clears what the last headset check found, before a new check or Start Over.</summary>
    private void ForgetHeadsetCheck()
    {
        // This also empties the cleanup candidates and the chosen removal ids, so a new check
        // starts with nothing marked for removal.
        ResetHeadsetCheckProgress();
        ResetAnalyticsSetupReview();
        _deploymentTargets.Clear();
        _manifest = null;
        _installPlan = null;
        _preflight = null;
        _installApk = false;
        _sharedStorageAccessStatus = null;
    }

    /// <summary>The first folder of a headset path inside the content root, or "" for a file at its top.</summary>
    private static string GetTopLevelGroup(string relativePath, string contentRoot)
    {
        // The content root is stripped only when it is a case-insensitive prefix followed by "/".
        // For example, "Content/Modules/a.bin" with root "Content" becomes "Modules/a.bin", giving
        // the group "Modules". "Content/a.bin" gives "".
        var path = contentRoot.Length > 0 && relativePath.StartsWith(contentRoot + "/", StringComparison.OrdinalIgnoreCase)
            ? relativePath[(contentRoot.Length + 1)..]
            : relativePath;
        var separator = path.IndexOf('/');
        return separator < 0 ? "" : path[..separator];
    }

    /// <summary>
    /// The module root is trimmed of slashes before the comparison, so "/Modules/" still matches
    /// the group "Modules".
    /// </summary>
    private static string GetCleanupGroupTitle(string group, string moduleRoot) =>
        group.Length == 0 ? "Loose files"
        : string.Equals(group, moduleRoot.Trim('/'), StringComparison.OrdinalIgnoreCase) ? "Modules not in this release"
        : group;

    /// <summary>
    /// Produces one comma-separated line naming each candidate with its formatted size. This is
    /// used in the update confirmation.
    /// </summary>
    private static string FormatCleanupSelection(CleanupCandidate[] candidates) =>
        string.Join(", ", candidates.Select(candidate => $"{candidate.Title} ({FormatBytes(candidate.SizeBytes)})"));
}
