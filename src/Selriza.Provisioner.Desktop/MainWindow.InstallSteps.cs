/*
 * Builds the rows of the install timeline and the small brush and text helpers that draw each row.
 * GetCheckingSteps lists, for each selected release, an app row and then one row per selected
 * module while headset files are checked. GetInstallSteps lists app, module, cleanup and finish
 * rows, either for several deployment targets at once or for the single selected release. Every
 * row's state is worked out on each call from shared window fields: the workflow state, the latest
 * progress stage and relative path, and the sets of completed release ids, app keys and path keys.
 * Rows only show new progress once the list is rebuilt after those fields change.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The gradient runs from top centre to bottom centre of the target. Both arguments must be
    /// strings that Color.Parse accepts.
    /// </summary>
    private static IBrush CreateVerticalGradient(string fromColor, string toColor)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative)
        };
        brush.GradientStops = new GradientStops
        {
            new GradientStop(Color.Parse(fromColor), 0),
            new GradientStop(Color.Parse(toColor), 1)
        };

        return brush;
    }

    /// <summary>
    /// A null state and any state not listed here, such as Pending, get the default colour.
    /// </summary>
    private static string GetTimelineDotColor(InstallStepState? state)
    {
        return state switch
        {
            InstallStepState.Done => "#00E889",
            InstallStepState.Current => "#F4C95D",
            InstallStepState.Warning => "#F06A6A",
            _ => "#53606A"
        };
    }

    /// <summary>
    /// Each RGB channel is averaged with integer division and alpha is dropped. For example, red
    /// channels 0x00 and 0x53 give (0 + 83) / 2 = 41, written as 29.
    /// </summary>
    private static string MixTimelineColors(string first, string second)
    {
        var a = Color.Parse(first);
        var b = Color.Parse(second);
        return $"#{(byte)((a.R + b.R) / 2):X2}{(byte)((a.G + b.G) / 2):X2}{(byte)((a.B + b.B) / 2):X2}";
    }

    /// <summary>
    /// The title column is sized to its text and the detail column takes the rest of the width,
    /// trimming with an ellipsis.
    /// </summary>
    private static Grid CreateStepText(InstallStep step)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        // Places the text block in column 1 of the enclosing row grid; CreateStepStatus uses
        // column 2.
        Grid.SetColumn(grid, 1);

        var title = new TextBlock
        {
            Text = step.Title,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#F5F7FA"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            Text = step.Detail,
            FontSize = 12,
            Foreground = Brush.Parse("#AEB6BE"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);

        return grid;
    }

    /// <summary>
    /// The minimum width and right alignment keep status labels lined up across rows whose labels
    /// differ in length.
    /// </summary>
    private static TextBlock CreateStepStatus(string label, string accent)
    {
        var status = new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse(accent),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 54,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(status, 2);
        return status;
    }

    /// <summary>
    /// Module rows follow release.Modules order and are filtered by the current selection, so
    /// unselected modules get no row.
    /// </summary>
    private InstallStep[] GetCheckingSteps()
    {
        var steps = new List<InstallStep>();
        foreach (var release in GetSelectedReleases())
        {
            var appState = GetCheckingAppState(release);
            steps.Add(new InstallStep(
                release.App.DisplayName,
                appState == InstallStepState.Done ? "App check complete" : "Checking app access",
                appState));

            // Module ids from the selection are matched against release module ids without regard
            // to case.
            var selectedModuleIds = GetSelectedModuleIds(release).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var module in release.Modules.Where(module => selectedModuleIds.Contains(module.Id)))
            {
                var paths = GetModuleContentPaths(release, module);
                var state = GetCheckingModuleState(release, paths);
                // Counts use the N0 format, so 1234 files shows with the current culture's group
                // separator.
                var detail = state switch
                {
                    InstallStepState.Current => $"Checking {paths.Count:N0} files",
                    InstallStepState.Done => $"Checked {paths.Count:N0} files",
                    _ => $"Waiting to check {paths.Count:N0} files"
                };
                steps.Add(new InstallStep(module.DisplayName, detail, state));
            }
        }

        return steps.ToArray();
    }

    /// <summary>
    /// Done is checked first, so an app already in _checkedHeadsetApps shows Done even while its
    /// key is still _checkingAppKey.
    /// </summary>
    private InstallStepState GetCheckingAppState(LearningHubRelease release)
    {
        if (_checkedHeadsetApps.Contains(release.App.Key))
        {
            return InstallStepState.Done;
        }

        if (!string.Equals(_checkingAppKey, release.App.Key, StringComparison.OrdinalIgnoreCase))
        {
            return InstallStepState.Pending;
        }

        return InstallStepState.Current;
    }

    /// <summary>
    /// A module with no content files has nothing to check and is reported Done straight away.
    /// </summary>
    private InstallStepState GetCheckingModuleState(LearningHubRelease release, IReadOnlySet<string> paths)
    {
        if (paths.Count == 0)
        {
            return InstallStepState.Done;
        }

        // The row is Current only when its own app is being checked and the progress path belongs
        // to this module and is not yet recorded as checked. Because the path set uses ordinal
        // comparison, the progress path must match its case exactly.
        if (string.Equals(_checkingAppKey, release.App.Key, StringComparison.OrdinalIgnoreCase) &&
            _installProgress?.RelativePath is { Length: > 0 } currentPath &&
            paths.Contains(currentPath) &&
            !_checkedHeadsetFiles.Contains(GetHeadsetCheckFileKey(release, currentPath)))
        {
            return InstallStepState.Current;
        }

        // Otherwise the module is Done only when every path key is recorded. For example, three
        // paths with two checked gives Pending.
        return paths.All(path => _checkedHeadsetFiles.Contains(GetHeadsetCheckFileKey(release, path)))
            ? InstallStepState.Done
            : InstallStepState.Pending;
    }

    /// <summary>
    /// APK files are left out, and paths under the app's content root are made relative to it. With
    /// a root of "/files/", trimmed to "files", "files/a/b.bin" becomes "a/b.bin". A path outside
    /// the root is kept as is.
    /// </summary>
    private static HashSet<string> GetModuleContentPaths(LearningHubRelease release, LearningHubModule module)
    {
        var contentRoot = release.App.Layout.ContentRoot.Trim('/');
        return release.Files
            .Where(file => file.FileKind != "apk" &&
                           string.Equals(file.ModuleId, module.Id, StringComparison.OrdinalIgnoreCase))
            .Select(file =>
            {
                if (!file.RelativePath.StartsWith(contentRoot + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return file.RelativePath;
                }

                // The slice skips the root plus its trailing slash, which is contentRoot.Length +
                // 1 characters.
                return file.RelativePath[(contentRoot.Length + 1)..];
            })
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Prefixing the app key keeps identical relative paths in different apps apart in
    /// _checkedHeadsetFiles.
    /// </summary>
    private static string GetHeadsetCheckFileKey(LearningHubRelease release, string relativePath) =>
        release.App.Key + ":" + relativePath;

    /// <summary>
    /// More than one deployment target selects the batch layout. Otherwise the single-release
    /// layout is built from _catalog, _installPlan and _preflight.
    /// </summary>
    private InstallStep[] GetInstallSteps()
    {
        if (_deploymentTargets.Count > 1)
        {
            var batchSteps = new List<InstallStep>();
            foreach (var target in _deploymentTargets)
            {
                if (target.InstallApk)
                {
                    // "Install app" appears only when preflight explicitly reports NotInstalled. A
                    // missing InstalledApk result falls through to "Replace installed app".
                    var notInstalled = target.Preflight.InstalledApk?.Status == InstalledApkVerificationStatus.NotInstalled;
                    batchSteps.Add(new InstallStep(
                        target.App.DisplayName,
                        notInstalled ? "Install app" : "Replace installed app",
                        GetBatchAppStepState(target)));
                }

                var selectedModuleIds = GetSelectedModuleIds(target.Release).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Batch module rows keep catalog order. The single-release layout below reorders
                // them by plan position instead.
                foreach (var module in target.Catalog.Modules.Where(module => selectedModuleIds.Contains(module.ModuleId)))
                {
                    // The detail shows the number of push or replace actions and their summed
                    // size; a module with no such actions reads "Already on headset".
                    var actions = GetModuleTransferActions(target.Manifest, target.Plan, module);
                    batchSteps.Add(new InstallStep(
                        module.DisplayName,
                        actions.Length == 0
                            ? "Already on headset"
                            : $"{actions.Length:N0} files - {FormatBytes(actions.Sum(action => action.SizeBytes))}",
                        GetBatchModuleStepState(target, actions)));
                }
            }

            // Cleanup candidates are shared by all targets, so at most one cleanup row follows
            // every target's rows.
            var batchCleanup = SelectedCleanupCandidates();
            if (batchCleanup.Length > 0)
            {
                batchSteps.Add(new InstallStep(
                    "Remove content not selected",
                    $"{batchCleanup.Length:N0} item(s) - {FormatBytes(batchCleanup.Sum(candidate => candidate.SizeBytes))}",
                    GetCleanupStepState()));
            }

            batchSteps.Add(new InstallStep("Finish", "All selected apps updated", GetBatchFinishStepState()));
            return batchSteps.ToArray();
        }

        // This guard applies only to the single-release layout; the batch branch has already
        // returned.
        if (_catalog is null || _installPlan is null || !IsAppSelected())
        {
            return [];
        }

        var steps = new List<InstallStep>();
        if (_installApk)
        {
            var notInstalled = _preflight?.InstalledApk?.Status == InstalledApkVerificationStatus.NotInstalled;
            steps.Add(new InstallStep(
                _catalog.DisplayName,
                notInstalled ? "Install app" : "Replace installed app",
                GetAppStepState()));
        }

        var selectedIds = GetSelectedModuleIds().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rows are sorted by the index of each module's first transfer action so the list follows
        // copy order. If module A's first action is at 7 and B's is at 2, B is listed first.
        // Modules with no actions get int.MaxValue and sink to the end, and ties keep catalog
        // order through Index.
        var moduleSteps = _catalog.Modules
            .Where(module => selectedIds.Contains(module.ModuleId))
            .Select((module, index) =>
            {
                var actions = GetModuleTransferActions(module).ToArray();
                return new
                {
                    Module = module,
                    Index = index,
                    Actions = actions,
                    FirstActionIndex = GetModuleFirstActionIndex(module)
                };
            })
            .OrderBy(item => item.FirstActionIndex)
            .ThenBy(item => item.Index);

        foreach (var item in moduleSteps)
        {
            var state = GetModuleStepState(item.Actions);
            var detail = item.Actions.Length == 0
                ? "Already on headset"
                : $"{item.Actions.Length:N0} files - {FormatBytes(item.Actions.Sum(action => action.SizeBytes))}";
            steps.Add(new InstallStep(item.Module.DisplayName, detail, state));
        }

        var cleanupCandidates = SelectedCleanupCandidates();
        if (cleanupCandidates.Length > 0)
        {
            steps.Add(new InstallStep(
                "Remove extra content",
                $"{cleanupCandidates.Length:N0} item(s) - {FormatBytes(cleanupCandidates.Sum(candidate => candidate.SizeBytes))}",
                GetCleanupStepState()));
        }

        steps.Add(new InstallStep("Finish", "Write release marker", GetFinishStepState()));
        return steps.ToArray();
    }

    /// <summary>
    /// Checks run in this order: finished states, then the state outside installing, then other
    /// releases, then app install, then later stages.
    /// </summary>
    private InstallStepState GetBatchAppStepState(DeploymentTarget target)
    {
        if (_state == WorkflowState.Done ||
            _completedInstallReleaseIds.Contains(target.Release.Id) ||
            _completedAppInstallReleaseIds.Contains(target.Release.Id))
        {
            return InstallStepState.Done;
        }

        if (_state != WorkflowState.Installing)
        {
            // Before installing starts, a target with no APK to install and zero transfer bytes
            // already shows Done.
            return target.InstallApk || target.Plan.TransferBytes > 0 ? InstallStepState.Pending : InstallStepState.Done;
        }

        if (!string.Equals(_activeInstallReleaseId, target.Release.Id, StringComparison.OrdinalIgnoreCase))
        {
            return InstallStepState.Pending;
        }

        // While this release is active, its app row stays Current until the release id reaches
        // _completedAppInstallReleaseIds.
        if (target.InstallApk && !_completedAppInstallReleaseIds.Contains(target.Release.Id))
        {
            return InstallStepState.Current;
        }

        // These stage strings must match exactly the stages reported in _installProgress; any
        // other stage leaves the app row Current.
        return _installProgress?.Stage is "Copying content" or "Cleaning headset" or "Finishing" or "Done"
            ? InstallStepState.Done
            : InstallStepState.Current;
    }

    /// <summary>
    /// A module is Current when the active release is copying or verifying one of its paths,
    /// compared without regard to case. Otherwise it is Done only when every action's
    /// release-qualified path key is in _completedInstallPaths.
    /// </summary>
    private InstallStepState GetBatchModuleStepState(DeploymentTarget target, IReadOnlyList<InstallAction> actions)
    {
        if (actions.Count == 0 || _state == WorkflowState.Done || _completedInstallReleaseIds.Contains(target.Release.Id))
        {
            return InstallStepState.Done;
        }

        if (_state == WorkflowState.Installing &&
            string.Equals(_activeInstallReleaseId, target.Release.Id, StringComparison.OrdinalIgnoreCase) &&
            IsCopyOrVerifyStage(_installProgress?.Stage) &&
            _installProgress?.RelativePath is { Length: > 0 } currentPath &&
            actions.Any(action => string.Equals(action.RelativePath, currentPath, StringComparison.OrdinalIgnoreCase)))
        {
            return InstallStepState.Current;
        }

        return actions.All(action => _completedInstallPaths.Contains(GetInstallPathKey(target.Release.Id, action.RelativePath)))
            ? InstallStepState.Done
            : InstallStepState.Pending;
    }

    /// <summary>
    /// A single-release install with no APK step, or one whose app has finished, reports Done.
    /// </summary>
    private InstallStepState GetAppStepState()
    {
        if (!_installApk || _appInstallCompleted || _state == WorkflowState.Done)
        {
            return InstallStepState.Done;
        }

        return _installProgress?.Stage is "Installing app" or "Verifying app"
            ? InstallStepState.Current
            : InstallStepState.Pending;
    }

    /// <summary>
    /// Unlike the batch version, no release id is compared, any non-null progress path can match,
    /// and path keys are built with _selectedRelease?.Id, which may be null.
    /// </summary>
    private InstallStepState GetModuleStepState(InstallAction[] actions)
    {
        if (actions.Length == 0 || _state == WorkflowState.Done)
        {
            return InstallStepState.Done;
        }

        if (_state == WorkflowState.Installing &&
            IsCopyOrVerifyStage(_installProgress?.Stage) &&
            _installProgress?.RelativePath is { } currentPath &&
            actions.Any(action => string.Equals(action.RelativePath, currentPath, StringComparison.OrdinalIgnoreCase)))
        {
            return InstallStepState.Current;
        }

        return actions.All(action => _completedInstallPaths.Contains(GetInstallPathKey(_selectedRelease?.Id, action.RelativePath)))
            ? InstallStepState.Done
            : InstallStepState.Pending;
    }

    /// <summary>
    /// Cleanup is never marked Done before the whole workflow is Done; it is Current during the
    /// cleaning and app-removal stages.
    /// </summary>
    private InstallStepState GetCleanupStepState()
    {
        if (_state == WorkflowState.Done)
        {
            return InstallStepState.Done;
        }

        return _installProgress?.Stage is "Cleaning headset" or "Removing app" ? InstallStepState.Current : InstallStepState.Pending;
    }

    private static bool IsCopyOrVerifyStage(string? stage) =>
        stage is "Copying content" or "Verifying copy";

    /// <summary>
    /// The batch finish row becomes Current only while installing with no cleanup pending and every
    /// target's release id recorded as completed.
    /// </summary>
    private InstallStepState GetBatchFinishStepState()
    {
        if (_state == WorkflowState.Done)
        {
            return InstallStepState.Done;
        }

        return _state == WorkflowState.Installing &&
               SelectedCleanupCandidates().Length == 0 &&
               _deploymentTargets.All(target => _completedInstallReleaseIds.Contains(target.Release.Id))
            ? InstallStepState.Current
            : InstallStepState.Pending;
    }

    private InstallStepState GetFinishStepState()
    {
        if (_state == WorkflowState.Done)
        {
            return InstallStepState.Done;
        }

        return _installProgress?.Stage is "Finishing" or "Done" ? InstallStepState.Current : InstallStepState.Pending;
    }

    /// <summary>
    /// Without a manifest and a plan there are no actions to attribute, so the module appears as
    /// already on the headset.
    /// </summary>
    private IEnumerable<InstallAction> GetModuleTransferActions(ProvisionerModule module)
    {
        if (_manifest is null || _installPlan is null)
        {
            return [];
        }

        return GetModuleTransferActions(_manifest, _installPlan, module);
    }

    /// <summary>
    /// A module's files are manifest entries targeting android_content with its module id, compared
    /// without regard to case. Only push and replace actions on those exact paths, compared
    /// ordinally, count as transfers.
    /// </summary>
    private static InstallAction[] GetModuleTransferActions(
        ReleaseManifest manifest,
        InstallPlan plan,
        ProvisionerModule module)
    {
        var modulePaths = manifest.Files
            .Where(file => file.Target == "android_content" &&
                           string.Equals(file.ModuleId, module.ModuleId, StringComparison.OrdinalIgnoreCase))
            .Select(file => file.RelativePath)
            .ToHashSet(StringComparer.Ordinal);

        return plan.Actions
            .Where(action => action.Kind is InstallActionKind.PushFile or InstallActionKind.ReplaceFile)
            .Where(action => modulePaths.Contains(action.RelativePath))
            .ToArray();
    }

    /// <summary>
    /// Returns int.MaxValue when there is no plan, no manifest or no matching action, so such
    /// modules sort last in GetInstallSteps.
    /// </summary>
    private int GetModuleFirstActionIndex(ProvisionerModule module)
    {
        if (_installPlan is null)
        {
            return int.MaxValue;
        }

        if (_manifest is null)
        {
            return int.MaxValue;
        }

        var modulePaths = _manifest.Files
            .Where(file => file.Target == "android_content" &&
                           string.Equals(file.ModuleId, module.ModuleId, StringComparison.OrdinalIgnoreCase))
            .Select(file => file.RelativePath)
            .ToHashSet(StringComparer.Ordinal);

        for (var index = 0; index < _installPlan.Actions.Count; index++)
        {
            var action = _installPlan.Actions[index];
            // The pattern test binds before &&, so an action counts only if it is a push or
            // replace and its path is one of this module's paths.
            if (action.Kind is InstallActionKind.PushFile or InstallActionKind.ReplaceFile &&
                modulePaths.Contains(action.RelativePath))
            {
                return index;
            }
        }

        return int.MaxValue;
    }
}
