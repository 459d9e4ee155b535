/*
 * Builds the release cards shown while browsing and the checklist of extra headset content that
 * can be removed, and turns clicks on them into selection changes. Card, module and bulk-selection
 * clicks update the saved release selections through SetReleaseSelection or
 * ReplaceReleaseSelection, then call UpdateView. Cleanup candidates merge the unselected-app
 * entries in _unselectedAppCandidates with content candidates built from each install plan's
 * RemoveUnexpectedFile actions, grouped by module or by top-level folder. Ticked candidate ids are
 * kept in _cleanupRemovalIds, and SelectedCleanupActionPaths turns the ticked content candidates
 * into the set of relative paths to remove.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The list is cleared and rebuilt from scratch on every call. Outside the Browse state it
    /// stays empty, and a null library also yields no rows.
    /// </summary>
    private void RenderModules()
    {
        ReleaseListPanel.Children.Clear();
        if (_state != WorkflowState.Browse)
        {
            return;
        }

        foreach (var release in _library?.Releases ?? [])
        {
            var selected = IsReleaseSelected(release.Id);
            var row = new Border { Classes = { "card" }, Padding = new Thickness(14) };
            // The "selected" style class is set on or off, so the same card style covers both
            // states.
            row.Classes.Set("selected", selected);
            var rowContent = new StackPanel { Spacing = 10 };
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var titleStack = new StackPanel { Spacing = 3 };
            titleStack.Children.Add(new TextBlock { Text = release.App.DisplayName, FontSize = 16, FontWeight = FontWeight.SemiBold });
            // Summary line: display version label, module count with thousands separators, and the
            // build's total size.
            titleStack.Children.Add(new TextBlock { Text = $"{LearningHubReleaseFormatting.GetDisplayVersionLabel(release)} - {release.Modules.Count:N0} modules - {FormatBytes(release.Build.TotalBytes)}", Classes = { "muted" }, FontSize = 12 });
            header.Children.Add(titleStack);
            if (selected)
            {
                var selectionMark = new TextBlock { Text = "Selected", Foreground = Brush.Parse("#29F2A0"), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(selectionMark, 1);
                header.Children.Add(selectionMark);
            }

            // The negative margin paired with equal padding widens the clickable area by 5 on each
            // side without shifting the header. The release id in Tag is what ReleaseCardClicked
            // reads back.
            var clickableHeader = new Border { Classes = { "app-banner" }, Background = Brushes.Transparent, CornerRadius = new CornerRadius(7), Cursor = new Cursor(StandardCursorType.Hand), Margin = new Thickness(-5), Padding = new Thickness(5), Tag = release.Id, Child = header };
            clickableHeader.PointerPressed += ReleaseCardClicked;
            rowContent.Children.Add(clickableHeader);

            // The module list only appears for a selected release that has modules; unselected
            // cards show just the header.
            if (selected && release.Modules.Count > 0)
            {
                rowContent.Children.Add(new Border { Height = 1, Background = Brush.Parse("#31404A") });
                var modulesPanel = new StackPanel { Spacing = 5 };
                var bulkActions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 6 };
                bulkActions.Children.Add(new TextBlock { Text = "Modules for this app", FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#F5F7FA"), VerticalAlignment = VerticalAlignment.Center });
                var allButton = new Button { Content = "Select all", Tag = new ModuleBulkSelectionTag(release.Id, true), Classes = { "module-action" } };
                allButton.Click += ModuleBulkSelectionClicked;
                Grid.SetColumn(allButton, 1);
                bulkActions.Children.Add(allButton);
                var noneButton = new Button { Content = "Select none", Tag = new ModuleBulkSelectionTag(release.Id, false), Classes = { "module-action" } };
                noneButton.Click += ModuleBulkSelectionClicked;
                Grid.SetColumn(noneButton, 2);
                bulkActions.Children.Add(noneButton);
                modulesPanel.Children.Add(bulkActions);
                // Built once per card and compared case-insensitively. A release whose modules
                // were never configured gets every box ticked.
                var selectedModuleIds = GetSelectedModuleIds(release).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var module in release.Modules)
                {
                    // Module files are matched with an exact, case-sensitive id comparison. Their
                    // sizes are summed for the label, so a module with no files shows zero bytes
                    // and 0 files.
                    var moduleFiles = release.Files.Where(file => file.ModuleId == module.Id).ToArray();
                    var checkbox = new CheckBox
                    {
                        Tag = new ModuleSelectionTag(release.Id, module.Id),
                        IsChecked = selectedModuleIds.Contains(module.Id),
                        Content = new TextBlock
                        {
                            Text = $"{module.DisplayName}  -  {FormatBytes(moduleFiles.Sum(file => file.SizeBytes))}  -  {moduleFiles.Length:N0} files",
                            FontSize = 12,
                            Foreground = Brush.Parse("#F5F7FA")
                        }
                    };
                    // Click is used rather than a checked-state change, so setting IsChecked while
                    // building the list does not run the handler.
                    checkbox.Click += ModuleSelectionChanged;
                    modulesPanel.Children.Add(checkbox);
                }

                rowContent.Children.Add(modulesPanel);
            }

            row.Child = rowContent;
            ReleaseListPanel.Children.Add(row);
        }
    }

    private void ReleaseCardClicked(object? sender, PointerPressedEventArgs e)
    {
        // Clicks are ignored during a busy operation or when the sender carries no string release
        // id.
        if (IsBusy || sender is not Control { Tag: string releaseId })
        {
            return;
        }

        // Presses that land on a CheckBox or Button, or anywhere inside one, are left to that
        // control, so they never toggle the whole release.
        if (e.Source is CheckBox or Button || ((e.Source as Visual)?.FindAncestorOfType<CheckBox>() is not null) || ((e.Source as Visual)?.FindAncestorOfType<Button>() is not null))
        {
            return;
        }

        var release = _library?.Releases.FirstOrDefault(item => item.Id == releaseId);
        if (release is null)
        {
            return;
        }

        // The click toggles the release: a selected release is deselected, and an unselected one
        // is selected.
        if (IsReleaseSelected(release.Id))
        {
            SetReleaseSelection(release.Id, false);
        }
        else
        {
            SetReleaseSelection(release.Id, true);
        }

        // _selectedRelease becomes the first selected release in library order, or null when
        // nothing is selected. The catalog is reloaded for it before the view updates.
        _selectedRelease = GetSelectedReleases().FirstOrDefault();
        LoadCatalog();
        UpdateView();
    }

    /// <summary>
    /// Needs an existing selection entry and a matching release; without either, nothing changes.
    /// ModulesSelectionConfigured is set to true, so "Select none" stores an empty list that means
    /// no modules, not the all-modules default of an unconfigured release.
    /// </summary>
    private void ModuleBulkSelectionClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ModuleBulkSelectionTag tag })
        {
            return;
        }

        var selection = _settings.ReleaseSelections.FirstOrDefault(item => item.ReleaseId == tag.ReleaseId);
        var release = _library?.Releases.FirstOrDefault(item => item.Id == tag.ReleaseId);
        if (selection is null || release is null)
        {
            return;
        }

        var moduleIds = tag.SelectAll ? release.Modules.Select(module => module.Id).ToArray() : Array.Empty<string>();
        ReplaceReleaseSelection(selection with { ModuleIds = moduleIds, ModulesSelectionConfigured = true });
        UpdateView();
    }

    /// <summary>
    /// Starts from the effective selection, so the first untick on an unconfigured release keeps
    /// every other module. For example, modules A, B, C with nothing configured: unticking B stores
    /// [A, C] and marks the selection configured.
    /// </summary>
    private void ModuleSelectionChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: ModuleSelectionTag tag } checkBox)
        {
            return;
        }

        var selection = _settings.ReleaseSelections.FirstOrDefault(item => item.ReleaseId == tag.ReleaseId);
        if (selection is null)
        {
            return;
        }

        var selectedModuleIds = GetSelectedModuleIds(tag.ReleaseId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (checkBox.IsChecked == true)
        {
            selectedModuleIds.Add(tag.ModuleId);
        }
        else
        {
            selectedModuleIds.Remove(tag.ModuleId);
        }

        // The ids are sorted case-insensitively before saving, so the same choice produces the
        // same stored order whatever the click order.
        ReplaceReleaseSelection(selection with { ModuleIds = selectedModuleIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray(), ModulesSelectionConfigured = true });
        UpdateView();
    }

    /// <summary>
    /// Rebuilt only while the review panel is visible; otherwise the list is just cleared.
    /// </summary>
    private void RenderCleanupCandidates()
    {
        CleanupListPanel.Children.Clear();
        if (!CleanupReviewPanel.IsVisible)
        {
            return;
        }

        foreach (var candidate in GetCleanupCandidates())
        {
            var checkBox = new CheckBox
            {
                Tag = candidate.Id,
                IsChecked = _cleanupRemovalIds.Contains(candidate.Id),
                Content = new TextBlock
                {
                    Text = FormatCleanupCandidate(candidate),
                    FontSize = 12,
                    Foreground = Brush.Parse("#F5F7FA")
                }
            };
            checkBox.Click += CleanupCandidateChanged;
            CleanupListPanel.Children.Add(checkBox);
        }
    }

    /// <summary>
    /// An installed app with no content reads "Remove X  -  installed app". With 3 content files it
    /// gains " + 3 content files  -  &lt;size&gt;", and exactly 1 file drops the plural "s".
    /// Candidates without an installed package show only their file count and size.
    /// </summary>
    private static string FormatCleanupCandidate(CleanupCandidate candidate)
    {
        if (candidate.PackageInstalled)
        {
            var contentSuffix = candidate.FileCount == 0 ? "" : $" + {candidate.FileCount:N0} content file{(candidate.FileCount == 1 ? "" : "s")}  -  {FormatBytes(candidate.SizeBytes)}";
            return $"Remove {candidate.Title}  -  installed app{contentSuffix}";
        }
        return $"Remove {candidate.Title}  -  {candidate.FileCount:N0} file{(candidate.FileCount == 1 ? "" : "s")}  -  {FormatBytes(candidate.SizeBytes)}";
    }

    private void CleanupCandidateChanged(object? sender, RoutedEventArgs e)
    {
        // Candidates need a non-empty id in Tag; the id is added to or removed from
        // _cleanupRemovalIds to match the box.
        if (sender is not CheckBox checkBox || checkBox.Tag?.ToString() is not { Length: > 0 } id)
        {
            return;
        }

        if (checkBox.IsChecked == true)
        {
            _cleanupRemovalIds.Add(id);
        }
        else
        {
            _cleanupRemovalIds.Remove(id);
        }

        UpdateView();
    }

    private CleanupCandidate[] GetCleanupCandidates()
    {
        // In offline mode no cleanup is offered, not even the unselected-app candidates.
        if (_offlineMode)
        {
            return [];
        }

        var candidates = new List<CleanupCandidate>(_unselectedAppCandidates);
        // With more than one deployment target, content candidates come from every target's plan.
        // Otherwise the single selected release is used, and only once its release, manifest and
        // plan are all loaded.
        if (_deploymentTargets.Count > 1)
        {
            candidates.AddRange(_deploymentTargets.SelectMany(target => GetContentCleanupCandidates(target.Release, target.Manifest, target.Plan)));
        }
        else if (_selectedRelease is not null && _manifest is not null && _installPlan is not null)
        {
            candidates.AddRange(GetContentCleanupCandidates(_selectedRelease, _manifest, _installPlan));
        }

        // Sorting by title, case-insensitively, keeps app and content candidates mixed in one
        // alphabetical list.
        return candidates.OrderBy(candidate => candidate.Title, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Only RemoveUnexpectedFile actions are considered. An action whose path matches the install
    /// path of one of a release module's files joins that module's "Module not selected" candidate.
    /// Every remaining action is grouped by its top-level group under the content root into
    /// "Content not selected" candidates. Ids take the form
    /// content:&lt;release&gt;:module:&lt;module&gt; or
    /// content:&lt;release&gt;:other:&lt;group&gt;.
    /// </summary>
    private static CleanupCandidate[] GetContentCleanupCandidates(LearningHubRelease release, ReleaseManifest manifest, InstallPlan plan)
    {
        var contentActions = plan.Actions.Where(action => action.Kind == InstallActionKind.RemoveUnexpectedFile).ToArray();
        if (contentActions.Length == 0)
        {
            return [];
        }

        var candidates = new List<CleanupCandidate>();
        var groupedPaths = new HashSet<string>(StringComparer.Ordinal);
        // Slashes are trimmed from the content root before it is handed to GetTopLevelGroup.
        var contentRoot = release.App.Layout.ContentRoot.Trim('/');

        foreach (var module in release.Modules)
        {
            // Module files are mapped to their install-relative paths through the manifest,
            // because plan actions are keyed by those paths and not by the library's file paths.
            var modulePaths = release.Files
                .Where(file => file.ModuleId == module.Id)
                .Select(file => manifest.GetInstallRelativePath(file))
                .ToHashSet(StringComparer.Ordinal);
            var matching = contentActions.Where(action => modulePaths.Contains(action.RelativePath)).ToArray();
            if (matching.Length == 0)
            {
                continue;
            }

            foreach (var action in matching)
            {
                // Recording matched paths keeps them out of the leftover groups built below.
                groupedPaths.Add(action.RelativePath);
            }

            candidates.Add(new CleanupCandidate(
                $"content:{release.Id}:module:{module.Id}",
                $"{release.App.DisplayName} - {module.DisplayName}",
                "Module not selected",
                matching.Length,
                matching.Sum(action => action.SizeBytes),
                matching,
                release.Id,
                null,
                false));
        }

        // Leftover actions are grouped case-insensitively by top-level group, so keys that differ
        // only in case end up in one candidate.
        foreach (var group in contentActions.Where(action => !groupedPaths.Contains(action.RelativePath)).GroupBy(action => GetTopLevelGroup(action.RelativePath, contentRoot), StringComparer.OrdinalIgnoreCase))
        {
            var actions = group.ToArray();
            candidates.Add(new CleanupCandidate(
                $"content:{release.Id}:other:{group.Key}",
                $"{release.App.DisplayName} - {GetCleanupGroupTitle(group.Key, release.App.Layout.ModuleRoot)}",
                "Content not selected",
                actions.Length,
                actions.Sum(action => action.SizeBytes),
                actions,
                release.Id,
                null,
                false));
        }

        return candidates.ToArray();
    }

    private CleanupCandidate[] SelectedCleanupCandidates()
    {
        // Ticked ids that no longer match a current candidate are ignored here, although they
        // remain in _cleanupRemovalIds.
        return GetCleanupCandidates().Where(candidate => _cleanupRemovalIds.Contains(candidate.Id)).ToArray();
    }

    private HashSet<string> SelectedCleanupActionPaths(string? releaseId = null)
    {
        // Only content candidates count (those with no app to remove), optionally limited to one
        // release id compared case-insensitively. Their actions are flattened into an ordinal set
        // of relative paths.
        return SelectedCleanupCandidates()
            .Where(candidate => candidate.AppToRemove is null && (releaseId is null || string.Equals(candidate.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(candidate => candidate.Actions)
            .Select(action => action.RelativePath)
            .ToHashSet(StringComparer.Ordinal);
    }
}
