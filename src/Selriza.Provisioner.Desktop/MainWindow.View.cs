/*
 * Refreshes the window from the workflow state and animates progress. UpdateView is the central
 * refresh: it recomputes visibility, text and colors of every panel from _state and related
 * fields, rebuilds the module list, install map and cleanup list, and may start the one-time
 * analytics load. A DispatcherTimer heartbeat ticks every 80 ms during long-running states,
 * sliding a highlight across the filled part of the progress bar and refreshing install text. The
 * install map is drawn as a vertical timeline whose connector gradients blend each step's color
 * with its neighbours'.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    private void UpdateView()
    {
        // Button state is applied both here and again at the end, after the panels below have been
        // rebuilt.
        UpdateActionControls();
        OfflineModeBorder.IsVisible = _offlineMode;
        OfflineModeText.Text = GetOfflineModeMessage();
        var adbUpdateMessage = GetAdbUpdateMessage();
        AdbUpdateBorder.IsVisible = !string.IsNullOrWhiteSpace(adbUpdateMessage);
        AdbUpdateText.Text = adbUpdateMessage;
        // While installing, the update button stays visible but reads Installing... and is
        // disabled.
        AdbUpdateButton.IsVisible = _adbUpdateInstalling || IsAdbUpdateAvailable();
        AdbUpdateButton.Content = _adbUpdateInstalling ? "Installing..." : "Install update";
        AdbUpdateButton.IsEnabled = !IsBusy && !_adbUpdateInstalling;
        var environmentHealthMessage = GetEnvironmentHealthMessage();
        EnvironmentHealthBorder.IsVisible = !string.IsNullOrWhiteSpace(environmentHealthMessage);
        EnvironmentHealthText.Text = environmentHealthMessage;

        // The bar shows whenever the window is busy, not only in the listed states.
        ProgressBar.IsVisible = IsBusy || _state is WorkflowState.LoadingLibrary or WorkflowState.CheckingCache
            or WorkflowState.Downloading or WorkflowState.Checking or WorkflowState.Installing;
        UpdateInstallProgressView();
        // An empty check list counts as not verified, so the notice then appears only if
        // unverified files were allowed.
        var hasVerifiedCache = _cacheChecks.Count > 0 && _cacheChecks.All(item => item.Status == CacheFileStatus.Verified);
        var showCacheNotice = _state is WorkflowState.CheckingCache or WorkflowState.CacheNeedsDownload;
        // The notice appears only in the two cache states. One palette marks a fully verified
        // cache and another marks continuing without validation.
        CacheValidationBorder.IsVisible = showCacheNotice && (hasVerifiedCache || _allowUnverifiedCache);
        CacheValidationBorder.Background = Brush.Parse(hasVerifiedCache ? "#10251D" : "#3B2411");
        CacheValidationBorder.BorderBrush = Brush.Parse(hasVerifiedCache ? "#1F7A4E" : "#C47A21");
        CacheValidationText.Foreground = Brush.Parse(hasVerifiedCache ? "#57E69A" : "#F4C95D");
        // When neither case applies the text is blank, which matches the border being hidden.
        CacheValidationText.Text = hasVerifiedCache
            ? $"{_cacheChecks.Count:N0} local files match Learning Hub: every expected file is present, sizes match, and verification fingerprints match. No download is needed."
            : _allowUnverifiedCache
                ? _offlineMode
                    ? "Proceeding offline with saved local files. Learning Hub could not confirm that they are current or unmodified."
                    : "Proceeding without local validation. Files may be incorrect or out of date."
                : "";
        ProgressPanel.IsVisible = _state is WorkflowState.LoadingLibrary or WorkflowState.CheckingCache
            or WorkflowState.CacheNeedsDownload or WorkflowState.Downloading or WorkflowState.Checking
            or WorkflowState.Installing;
        // The confirm checkbox and continue button appear only when a download is needed.
        ConfirmUnverifiedCacheCheckBox.IsVisible = _state == WorkflowState.CacheNeedsDownload;
        ContinueUnverifiedButton.IsVisible = _state == WorkflowState.CacheNeedsDownload;
        ConfirmUnverifiedCacheText.Text = _offlineMode
            ? "I understand Learning Hub is unavailable and these saved files may be outdated or modified"
            : "I understand these files may be incorrect or out of date";
        ContinueUnverifiedButton.Content = _offlineMode ? "Continue with Saved Files" : "Continue Anyway";
        // Comparing IsChecked with true treats an unset, null checkbox as unchecked. Offline, the
        // saved files must also have their expected sizes.
        ContinueUnverifiedButton.IsEnabled = !IsBusy && ConfirmUnverifiedCacheCheckBox.IsChecked == true
                                             && (!_offlineMode || SelectedOfflineFilesHaveExpectedSizes());
        // This mapping matches GetWorkflowStep. LoadingLibrary gets its own label, and other
        // unlisted states read Checking setup.
        EyebrowText.Text = _state switch
        {
            WorkflowState.LoadingLibrary => "Learning Hub",
            WorkflowState.ChooseFolder or WorkflowState.Browse => "Step 1 of 5",
            WorkflowState.CheckingCache or WorkflowState.CacheNeedsDownload or WorkflowState.Downloading or WorkflowState.LocalIssue => "Step 2 of 5",
            WorkflowState.Checking or WorkflowState.ConnectHeadset or WorkflowState.HeadsetIssue or WorkflowState.ReadyToMark or WorkflowState.ReviewHeadset => "Step 3 of 5",
            WorkflowState.AnalyticsSetup => "Step 4 of 5",
            WorkflowState.ReadyToInstall or WorkflowState.Installing or WorkflowState.Done => "Step 5 of 5",
            _ => "Checking setup"
        };
        MainTitleText.Text = GetTitle();
        MainBodyText.Text = GetBody();
        EyebrowText.IsVisible = false;
        // Hides the body when the text from GetBody is blank, so no empty gap is left.
        MainBodyText.IsVisible = !string.IsNullOrWhiteSpace(MainBodyText.Text);
        SummaryText.Text = GetSummary();
        DetailsBox.Text = BuildDetails();
        // In Browse the catalog replaces the summary; in every other state the summary shows
        // instead.
        CatalogScrollViewer.IsVisible = _state == WorkflowState.Browse;
        SummaryBorder.IsVisible = _state != WorkflowState.Browse;
        UpdateWorkflowSteps();
        InstallMapPanel.IsVisible = ShouldShowInstallMap();
        // Row indices refer to the content grid's layout. Each row takes the remaining space only
        // while its panel is visible, and otherwise collapses to zero height.
        ContentRegionGrid.RowDefinitions[1].Height = InstallMapPanel.IsVisible
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        ContentRegionGrid.RowDefinitions[4].Height = CatalogScrollViewer.IsVisible
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        InstallMapTitleText.Text = _state == WorkflowState.Checking ? "Checking selected content" : "Update path";
        // The pattern binds before &&, so the panel needs one of three states and at least one
        // cleanup candidate.
        CleanupReviewPanel.IsVisible = _state is WorkflowState.ReadyToMark or WorkflowState.ReviewHeadset or WorkflowState.ReadyToInstall
                                       && GetCleanupCandidates().Length > 0;
        AnalyticsSetupPanel.IsVisible = _state == WorkflowState.AnalyticsSetup;
        // The border follows DetailsBox visibility, which the Show Details and Hide Details button
        // toggles.
        DetailsBorder.IsVisible = DetailsBox.IsVisible;

        RenderModules();
        RenderInstallMap();
        RenderCleanupCandidates();
        ChangeFolderButton.IsVisible = _state is WorkflowState.ChooseFolder or WorkflowState.Browse or WorkflowState.LocalIssue;
        // Open Folder shows only alongside Change Folder and only when the library folder exists
        // on disk.
        OpenFolderButton.IsVisible = ChangeFolderButton.IsVisible && Directory.Exists(_settings.LibraryRoot);
        // Back and Start Over share one condition. They are hidden while browsing, choosing a
        // folder, and while loading, checking the cache, downloading or installing.
        BackStepButton.IsVisible = _state is not WorkflowState.Browse and not WorkflowState.ChooseFolder
                                         and not WorkflowState.LoadingLibrary and not WorkflowState.CheckingCache
                                         and not WorkflowState.Downloading and not WorkflowState.Installing;
        StartOverButton.IsVisible = _state is not WorkflowState.Browse and not WorkflowState.ChooseFolder
                                            and not WorkflowState.LoadingLibrary and not WorkflowState.CheckingCache
                                            and not WorkflowState.Downloading and not WorkflowState.Installing;
        StepNavigationRow.IsVisible = WorkflowStepsPanel.IsVisible || BackStepButton.IsVisible || StartOverButton.IsVisible;
        DetailsButton.IsVisible = !string.IsNullOrWhiteSpace(DetailsBox.Text);
        DetailsButton.Content = DetailsBox.IsVisible ? "Hide Details" : "Show Details";
        UpdateActionControls();

        // The flag is set before the fire-and-forget call, so a later refresh, including one made
        // during the load, does not start a second load. ResetAnalyticsSetupReview clears the flag
        // so the load can run again.
        if (AnalyticsSetupPanel.IsVisible && !IsBusy && !_analyticsSetupAttempted)
        {
            _analyticsSetupAttempted = true;
            _ = LoadAnalyticsSetupAsync();
        }
    }

    /// <summary>
    /// Every button here is disabled while busy. The primary button is hidden once the workflow is
    /// Done.
    /// </summary>
    private void UpdateActionControls()
    {
        PrimaryButton.Content = GetPrimaryButtonText();
        PrimaryButton.IsVisible = _state != WorkflowState.Done;
        PrimaryButton.IsEnabled = !IsBusy && IsPrimaryEnabled();
        ChangeFolderButton.IsEnabled = !IsBusy;
        OpenFolderButton.IsEnabled = !IsBusy && Directory.Exists(_settings.LibraryRoot);
        BackStepButton.IsEnabled = !IsBusy;
        StartOverButton.IsEnabled = !IsBusy;
        DetailsButton.IsEnabled = !IsBusy;
        ChangeAccessKeyButton.IsEnabled = !IsBusy;
        // The access key button shows only when the key store can persist keys.
        ChangeAccessKeyButton.IsVisible = ProvisionerKeyStore.CanPersist;
        UpdateAppButton.IsVisible = _appUpdateAvailable;
        UpdateAppButton.IsEnabled = !IsBusy;
    }

    /// <summary>
    /// Clearing these fields makes the next visit to the analytics step start a fresh load from
    /// UpdateView.
    /// </summary>
    private void ResetAnalyticsSetupReview()
    {
        _analyticsSetupAttempted = false;
        _analyticsSetupLoading = false;
        _analyticsState = null;
        _loadedAnalyticsSetup = null;
        _analyticsSetupFound = false;
        _analyticsTenants = [];
    }

    /// <summary>
    /// Step 0 hides the indicator. Each of the five panels is current, complete or pending, and
    /// current is checked first. For example, at step 3 panels 1 and 2 are complete, panel 3 is
    /// current, and panels 4 and 5 are pending at 0.65 opacity. Connectors 1 and 2 are complete. In
    /// Done, step 5 is still painted as current, while every connector counts as complete.
    /// </summary>
    private void UpdateWorkflowSteps()
    {
        var step = GetWorkflowStep();
        WorkflowStepsPanel.IsVisible = step > 0;
        var panels = new[] { WorkflowStep1, WorkflowStep2, WorkflowStep3, WorkflowStep4, WorkflowStep5 };
        var labels = new[] { WorkflowLabel1, WorkflowLabel2, WorkflowLabel3, WorkflowLabel4, WorkflowLabel5 };
        var connectors = new[] { WorkflowConnector1, WorkflowConnector2, WorkflowConnector3, WorkflowConnector4 };

        for (var index = 0; index < panels.Length; index += 1)
        {
            var stepNumber = index + 1;
            var current = stepNumber == step;
            var complete = stepNumber < step || _state == WorkflowState.Done;
            panels[index].Background = Brush.Parse(current ? "#00E889" : complete ? "#10251D" : "#10161A");
            panels[index].BorderBrush = Brush.Parse(current ? "#00E889" : complete ? "#1F7A4E" : "#303940");
            ((TextBlock)panels[index].Child!).Foreground = Brush.Parse(current ? "#07110D" : complete ? "#57E69A" : "#7C8790");
            labels[index].Foreground = Brush.Parse(current ? "#F5F7FA" : complete ? "#57E69A" : "#7C8790");
            labels[index].Opacity = stepNumber > step ? 0.65 : 1;
            // There are four connectors between five panels, so the last panel has none.
            if (index < connectors.Length)
            {
                connectors[index].Background = Brush.Parse(complete ? "#1F7A4E" : "#303940");
            }
        }
    }

    /// <summary>
    /// States outside the five steps, such as LoadingLibrary, give 0, which hides the step
    /// indicator.
    /// </summary>
    private int GetWorkflowStep() => _state switch
    {
        WorkflowState.ChooseFolder or WorkflowState.Browse => 1,
        WorkflowState.CheckingCache or WorkflowState.CacheNeedsDownload or WorkflowState.Downloading
            or WorkflowState.LocalIssue => 2,
        WorkflowState.Checking or WorkflowState.ConnectHeadset or WorkflowState.HeadsetIssue
            or WorkflowState.ReadyToMark or WorkflowState.ReviewHeadset => 3,
        WorkflowState.AnalyticsSetup => 4,
        WorkflowState.ReadyToInstall or WorkflowState.Installing or WorkflowState.Done => 5,
        _ => 0
    };

    /// <summary>
    /// A real percentage is shown only in the three states where _installProgress is reported, and
    /// the method returns early. Otherwise the bar resets to indeterminate with no sweep.
    /// </summary>
    private void UpdateInstallProgressView()
    {
        if (_state is WorkflowState.Downloading or WorkflowState.Checking or WorkflowState.Installing
            && _installProgress is not null)
        {
            ProgressBar.IsIndeterminate = !_installProgress.HasPercentage;
            ProgressBar.Value = _installProgress.Percent;
            ProgressBar.Opacity = 1;
            var completedWidth = GetCompletedProgressWidth(_installProgress);
            ProgressSweepClip.Width = completedWidth;
            ProgressSweep.Width = GetProgressSweepWidth(completedWidth);
            // The sweep is hidden until the filled part is wider than 16 pixels.
            ProgressSweep.Opacity = completedWidth > 16 ? 0.95 : 0;
            ProgressText.IsVisible = true;
            ProgressText.Text = FormatInstallProgress(_installProgress);
            return;
        }

        ProgressBar.IsIndeterminate = true;
        ProgressBar.Value = 0;
        ProgressBar.Opacity = 1;
        ProgressSweepClip.Width = 0;
        ProgressSweep.Opacity = 0;
        // Installing without progress falls through here with hidden, empty text.
        ProgressText.IsVisible = _state is WorkflowState.LoadingLibrary or WorkflowState.CheckingCache
            or WorkflowState.Downloading or WorkflowState.Checking;
        ProgressText.Text = _state switch
        {
            WorkflowState.LoadingLibrary => "Checking Learning Hub for the latest app builds...",
            WorkflowState.CheckingCache => "Comparing local files with Learning Hub...",
            WorkflowState.Checking => "Checking downloaded files, headset access, and current headset content...",
            WorkflowState.Downloading => "Preparing the verified local copy...",
            _ => ""
        };
    }

    /// <summary>
    /// The heartbeat calls this on every tick, so the install title and body track progress only
    /// while installing.
    /// </summary>
    private void UpdateInstallStageText()
    {
        if (_state != WorkflowState.Installing)
        {
            return;
        }

        MainTitleText.Text = GetInstallingTitle();
        MainBodyText.Text = GetInstallingBody();
        EyebrowText.IsVisible = false;
        MainBodyText.IsVisible = true;
    }

    /// <summary>
    /// Any earlier timer is stopped first so only one heartbeat runs. The sweep starts off-screen
    /// at -140 and the timestamps start together.
    /// </summary>
    private void StartInstallHeartbeat()
    {
        _installStartedAt = DateTimeOffset.Now;
        _installProgressUpdatedAt = _installStartedAt;
        _progressSweepOffset = -140;
        _installHeartbeatTimer?.Stop();
        _installHeartbeatTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        // Ticks keep firing in other states but do nothing there. DispatcherTimer ticks run on the
        // UI thread, so controls can be touched directly.
        _installHeartbeatTimer.Tick += (_, _) =>
        {
            if (!UsesProgressPulse(_state))
            {
                return;
            }

            MoveProgressSweep();
            UpdateInstallStageText();
            UpdateInstallProgressView();
        };
        _installHeartbeatTimer.Start();
    }

    private static bool UsesProgressPulse(WorkflowState state) => state
        is WorkflowState.CheckingCache or WorkflowState.Downloading or WorkflowState.Checking or WorkflowState.Installing;

    /// <summary>
    /// Resets the sweep to the same starting offset and hides it, so the next heartbeat starts
    /// cleanly.
    /// </summary>
    private void StopInstallHeartbeat()
    {
        _installHeartbeatTimer?.Stop();
        _installHeartbeatTimer = null;
        _progressSweepOffset = -140;
        ProgressBar.Opacity = 1;
        ProgressSweepClip.Width = 0;
        ProgressSweep.Opacity = 0;
    }

    /// <summary>
    /// Each tick moves the sweep 30 pixels right and wraps it back to minus its width once it
    /// passes the filled edge by 4. For example, with 200 pixels filled the sweep is 84 wide and
    /// restarts at -84 after passing 204. At 16 pixels or less it is parked at -80.
    /// </summary>
    private void MoveProgressSweep()
    {
        if (_installProgress is null)
        {
            return;
        }

        var completedWidth = GetCompletedProgressWidth(_installProgress);
        if (completedWidth <= 16)
        {
            ProgressSweep.RenderTransform = new TranslateTransform(-80, 0);
            return;
        }

        var sweepWidth = GetProgressSweepWidth(completedWidth);
        ProgressSweep.Width = sweepWidth;
        _progressSweepOffset += 30;
        if (_progressSweepOffset > completedWidth + 4)
        {
            _progressSweepOffset = -sweepWidth;
        }

        ProgressSweep.RenderTransform = new TranslateTransform(_progressSweepOffset, 0);
    }

    /// <summary>
    /// Filled width is track width times the percent clamped to 0–100; a 300-pixel track at 40%
    /// gives 120. Without a percentage it returns 0.
    /// </summary>
    private double GetCompletedProgressWidth(InstallProgress progress)
    {
        if (!progress.HasPercentage)
        {
            return 0;
        }

        return Math.Max(ProgressTrack.Bounds.Width, 0) * Math.Clamp(progress.Percent, 0, 100) / 100;
    }

    /// <summary>
    /// The sweep is 60% of the filled width, kept between 24 and 84 pixels; 100 gives 60, 20 gives
    /// 24, and 200 gives 84.
    /// </summary>
    private static double GetProgressSweepWidth(double completedWidth) => Math.Clamp(completedWidth * 0.6, 24, 84);

    /// <summary>
    /// Outside Checking, the map needs an install plan or a batch of several targets, and in every
    /// case an app must be selected.
    /// </summary>
    private bool ShouldShowInstallMap()
    {
        return _state is WorkflowState.Checking or WorkflowState.ReadyToMark or WorkflowState.ReviewHeadset
                   or WorkflowState.ReadyToInstall or WorkflowState.Installing or WorkflowState.Done
               && (_state == WorkflowState.Checking || _installPlan is not null || _deploymentTargets.Count > 1)
               && IsAppSelected();
    }

    /// <summary>
    /// Clearing first keeps repeated refreshes from stacking duplicate rows; a hidden map is left
    /// empty.
    /// </summary>
    private void RenderInstallMap()
    {
        InstallStepPanel.Children.Clear();

        if (!InstallMapPanel.IsVisible)
        {
            return;
        }

        var steps = _state == WorkflowState.Checking ? GetCheckingSteps() : GetInstallSteps();
        for (var index = 0; index < steps.Length; index += 1)
        {
            // Neighbour states are passed so each connector can blend toward the adjacent step's
            // color; the first row has no previous and the last has no next.
            InstallStepState? previousState = index > 0 ? steps[index - 1].State : null;
            InstallStepState? nextState = index < steps.Length - 1 ? steps[index + 1].State : null;
            InstallStepPanel.Children.Add(CreateInstallStepView(steps[index], index == 0, index == steps.Length - 1,
                previousState, nextState));
        }
    }

    private Control CreateInstallStepView(InstallStep step, bool isFirst, bool isLast,
        InstallStepState? previousState, InstallStepState? nextState)
    {
        var accent = step.State switch
        {
            InstallStepState.Done => "#00E889",
            InstallStepState.Current => "#F4C95D",
            InstallStepState.Warning => "#F06A6A",
            _ => "#53606A"
        };

        var background = step.State switch
        {
            InstallStepState.Done => "#0F1915",
            InstallStepState.Current => "#1D1B14",
            InstallStepState.Warning => "#2A191B",
            _ => "Transparent"
        };

        // Status words differ between the checking pass and the update path, except Warning, which
        // always reads Check.
        var status = step.State switch
        {
            InstallStepState.Done => _state == WorkflowState.Checking ? "Checked" : "Done",
            InstallStepState.Current => _state == WorkflowState.Checking ? "Checking" : "Now",
            InstallStepState.Warning => "Check",
            _ => _state == WorkflowState.Checking ? "Waiting" : "Pending"
        };

        var panel = new Border
        {
            Background = Brush.Parse(background),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };

        // The three columns hold the timeline marker, the step text and the status label.
        var grid = new Grid
        {
            MinHeight = 28,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };

        grid.Children.Add(CreateTimelineMarker(step, isFirst, isLast, previousState, nextState, accent));
        grid.Children.Add(CreateStepText(step));
        grid.Children.Add(CreateStepStatus(status, accent));
        panel.Child = grid;
        return panel;
    }

    /// <summary>
    /// The marker has a top line, the dot in the middle row, and a bottom line. The first step has
    /// no top line and the last has no bottom line.
    /// </summary>
    private static Grid CreateTimelineMarker(InstallStep step, bool isFirst, bool isLast,
        InstallStepState? previousState, InstallStepState? nextState, string accent)
    {
        var marker = new Grid
        {
            Width = 12,
            RowDefinitions = new RowDefinitions("*,Auto,*"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        };

        if (!isFirst)
        {
            var previousColor = GetTimelineDotColor(previousState);
            var stepColor = GetTimelineDotColor(step.State);
            // Both ends of the boundary between two steps call MixTimelineColors with the same
            // pair of colors in the same order. That way a step's bottom line and the next step's
            // top line meet at the same color.
            marker.Children.Add(CreateTimelineLine(MixTimelineColors(previousColor, stepColor), stepColor));
        }

        // A corner radius far above half the size turns the 8-pixel square into a circle.
        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(999),
            Background = Brush.Parse(accent),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Grid.SetRow(dot, 1);
        marker.Children.Add(dot);

        if (!isLast)
        {
            var stepColor = GetTimelineDotColor(step.State);
            var nextColor = GetTimelineDotColor(nextState);
            var line = CreateTimelineLine(stepColor, MixTimelineColors(stepColor, nextColor));
            Grid.SetRow(line, 2);
            marker.Children.Add(line);
        }

        return marker;
    }

    /// <summary>
    /// A 2-pixel line that stretches to its row's height, shaded from one color at the top to the
    /// other at the bottom.
    /// </summary>
    private static Border CreateTimelineLine(string fromColor, string toColor) => new()
    {
        Width = 2,
        Background = CreateVerticalGradient(fromColor, toColor),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
    };
}
