/*
 * Builds the whole main window in code, with no markup: a custom title bar, a step-by-step
 * workflow panel with a toolbar beneath it, and two modal overlays stacked over everything.
 * InitializeComponent creates one NameScope and passes it to every Create* builder, which
 * registers each control it names through Named. The scope is attached to the window and completed
 * at the end. The private properties then fetch those controls by the same names. Every Create*
 * method returns a finished subtree and its parent adds it, so only InitializeComponent touches
 * the window's Content.
 */
using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Selriza.Provisioner.Desktop.Controls;
using Velopack;
using Path = Avalonia.Controls.Shapes.Path;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Has to run before any of the named-control properties are read, because they resolve through
    /// the scope this method attaches to the window. The builders register names as they go. The
    /// scope is completed only after every builder has returned, because a completed scope accepts
    /// no further registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "Selriza Deployment";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Selriza.Provisioner.Desktop/Assets/selriza-icon.ico")));
        Width = 980;
        Height = 660;
        MinWidth = 820;
        MinHeight = 560;
        CanResize = true;
        SystemDecorations = SystemDecorations.BorderOnly;
        Background = SolidBrush(0xFF090D10);

        var root = Named(scope, "RootSurface", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Background = SolidBrush(0xFF090D10),
            Focusable = true
        });
        root.PointerPressed += RootSurfacePointerPressed;
        Content = root;

        root.Children.Add(CreateTitleBar(scope));
        root.Children.Add(CreateMainArea(scope));
        root.Children.Add(CreateUpdateConfirmationOverlay(scope));
        root.Children.Add(CreateAccessKeyOverlay(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    // The named controls that InitializeComponent registers in the window's name scope.
    private Grid RootSurface => this.Get<Grid>(nameof(RootSurface));
    /// <summary>
    /// Each property runs a fresh name lookup on every read rather than caching the control.
    /// Because it uses nameof, the string given to Named in the builders must match the property
    /// name exactly, or the lookup fails at runtime.
    /// </summary>
    private Border HeadsetStatusPill => this.Get<Border>(nameof(HeadsetStatusPill));
    private TextBlock HeadsetConnectionText => this.Get<TextBlock>(nameof(HeadsetConnectionText));
    private StackPanel CustomWindowControls => this.Get<StackPanel>(nameof(CustomWindowControls));
    private TextBlock MainTitleText => this.Get<TextBlock>(nameof(MainTitleText));
    private TextBlock MainBodyText => this.Get<TextBlock>(nameof(MainBodyText));
    private Border DetailsBorder => this.Get<Border>(nameof(DetailsBorder));
    private TextBox DetailsBox => this.Get<TextBox>(nameof(DetailsBox));
    private Grid StepNavigationRow => this.Get<Grid>(nameof(StepNavigationRow));
    private StackPanel WorkflowStepsPanel => this.Get<StackPanel>(nameof(WorkflowStepsPanel));
    private TextBlock EyebrowText => this.Get<TextBlock>(nameof(EyebrowText));
    private Button BackStepButton => this.Get<Button>(nameof(BackStepButton));
    private Button StartOverButton => this.Get<Button>(nameof(StartOverButton));
    private Border AdbUpdateBorder => this.Get<Border>(nameof(AdbUpdateBorder));
    private TextBlock AdbUpdateText => this.Get<TextBlock>(nameof(AdbUpdateText));
    private Button AdbUpdateButton => this.Get<Button>(nameof(AdbUpdateButton));
    private StackPanel ProgressPanel => this.Get<StackPanel>(nameof(ProgressPanel));
    private Grid ProgressTrack => this.Get<Grid>(nameof(ProgressTrack));
    private ProgressBar ProgressBar => this.Get<ProgressBar>(nameof(ProgressBar));
    private Grid ProgressSweepClip => this.Get<Grid>(nameof(ProgressSweepClip));
    private Border ProgressSweep => this.Get<Border>(nameof(ProgressSweep));
    private TextBlock ProgressText => this.Get<TextBlock>(nameof(ProgressText));
    private Border CacheValidationBorder => this.Get<Border>(nameof(CacheValidationBorder));
    private TextBlock CacheValidationText => this.Get<TextBlock>(nameof(CacheValidationText));
    private Grid ContentRegionGrid => this.Get<Grid>(nameof(ContentRegionGrid));
    private Border SummaryBorder => this.Get<Border>(nameof(SummaryBorder));
    private TextBlock SummaryText => this.Get<TextBlock>(nameof(SummaryText));
    private Border InstallMapPanel => this.Get<Border>(nameof(InstallMapPanel));
    private TextBlock InstallMapTitleText => this.Get<TextBlock>(nameof(InstallMapTitleText));
    private StackPanel InstallStepPanel => this.Get<StackPanel>(nameof(InstallStepPanel));
    private Border CleanupReviewPanel => this.Get<Border>(nameof(CleanupReviewPanel));
    private StackPanel CleanupListPanel => this.Get<StackPanel>(nameof(CleanupListPanel));
    private ScrollViewer CatalogScrollViewer => this.Get<ScrollViewer>(nameof(CatalogScrollViewer));
    private StackPanel ReleaseListPanel => this.Get<StackPanel>(nameof(ReleaseListPanel));
    private Border AnalyticsSetupPanel => this.Get<Border>(nameof(AnalyticsSetupPanel));
    private ComboBox TenantComboBox => this.Get<ComboBox>(nameof(TenantComboBox));
    private TextBlock TenantLockedNote => this.Get<TextBlock>(nameof(TenantLockedNote));
    private TextBox HeadsetIdTextBox => this.Get<TextBox>(nameof(HeadsetIdTextBox));
    private TextBox EventIdTextBox => this.Get<TextBox>(nameof(EventIdTextBox));
    private TextBlock AnalyticsSetupStatusText => this.Get<TextBlock>(nameof(AnalyticsSetupStatusText));
    private Button ChangeFolderButton => this.Get<Button>(nameof(ChangeFolderButton));
    private Button OpenFolderButton => this.Get<Button>(nameof(OpenFolderButton));
    private Button DetailsButton => this.Get<Button>(nameof(DetailsButton));
    private Button ChangeAccessKeyButton => this.Get<Button>(nameof(ChangeAccessKeyButton));
    private Button UpdateAppButton => this.Get<Button>(nameof(UpdateAppButton));
    private CheckBox ConfirmUnverifiedCacheCheckBox => this.Get<CheckBox>(nameof(ConfirmUnverifiedCacheCheckBox));
    private TextBlock ConfirmUnverifiedCacheText => this.Get<TextBlock>(nameof(ConfirmUnverifiedCacheText));
    private Button ContinueUnverifiedButton => this.Get<Button>(nameof(ContinueUnverifiedButton));
    private Button PrimaryButton => this.Get<Button>(nameof(PrimaryButton));
    private TextBlock UpdateConfirmationText => this.Get<TextBlock>(nameof(UpdateConfirmationText));
    private TextBlock AccessKeyMessageText => this.Get<TextBlock>(nameof(AccessKeyMessageText));
    private TextBox AccessKeyInput => this.Get<TextBox>(nameof(AccessKeyInput));
    private TextBlock AccessKeyErrorText => this.Get<TextBlock>(nameof(AccessKeyErrorText));
    private Button AccessKeyCancelButton => this.Get<Button>(nameof(AccessKeyCancelButton));
    private Button AccessKeySaveButton => this.Get<Button>(nameof(AccessKeySaveButton));
    private Border OfflineModeBorder => this.Get<Border>(nameof(OfflineModeBorder));
    private TextBlock OfflineModeText => this.Get<TextBlock>(nameof(OfflineModeText));
    private Border EnvironmentHealthBorder => this.Get<Border>(nameof(EnvironmentHealthBorder));
    private TextBlock EnvironmentHealthText => this.Get<TextBlock>(nameof(EnvironmentHealthText));
    private Border UpdateConfirmationOverlay => this.Get<Border>(nameof(UpdateConfirmationOverlay));
    private Border AccessKeyOverlay => this.Get<Border>(nameof(AccessKeyOverlay));
    /// <summary>
    /// The five WorkflowStepN/WorkflowLabelN pairs and four WorkflowConnectorN borders exist only
    /// because CreateStepNavigationRow builds its names from a loop counter. Step numbers run 1 to
    /// 5 and connector numbers 1 to 4.
    /// </summary>
    private Border WorkflowStep1 => this.Get<Border>(nameof(WorkflowStep1));
    private TextBlock WorkflowLabel1 => this.Get<TextBlock>(nameof(WorkflowLabel1));
    private Border WorkflowStep2 => this.Get<Border>(nameof(WorkflowStep2));
    private TextBlock WorkflowLabel2 => this.Get<TextBlock>(nameof(WorkflowLabel2));
    private Border WorkflowStep3 => this.Get<Border>(nameof(WorkflowStep3));
    private TextBlock WorkflowLabel3 => this.Get<TextBlock>(nameof(WorkflowLabel3));
    private Border WorkflowStep4 => this.Get<Border>(nameof(WorkflowStep4));
    private TextBlock WorkflowLabel4 => this.Get<TextBlock>(nameof(WorkflowLabel4));
    private Border WorkflowStep5 => this.Get<Border>(nameof(WorkflowStep5));
    private TextBlock WorkflowLabel5 => this.Get<TextBlock>(nameof(WorkflowLabel5));
    private Border WorkflowConnector1 => this.Get<Border>(nameof(WorkflowConnector1));
    private Border WorkflowConnector2 => this.Get<Border>(nameof(WorkflowConnector2));
    private Border WorkflowConnector3 => this.Get<Border>(nameof(WorkflowConnector3));
    private Border WorkflowConnector4 => this.Get<Border>(nameof(WorkflowConnector4));

    /// <summary>
    /// Wraps an ARGB value, with alpha in the top byte, in an immutable brush. Every call creates a
    /// new brush instance, even for a colour already used.
    /// </summary>
    private static IBrush SolidBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Sets the control's Name and registers it in the shared scope in one expression, then returns
    /// the same element. This lets builders name a control inline inside an object initializer.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        // Registering a name already held by a different element throws. Each name passed here
        // must therefore be unique across the whole window, which includes the names generated in
        // the step loop.
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Row 0 of the root grid. Columns are brand (Auto), a stretching drag area (*), the headset
    /// status pill, and the window buttons, which span the last three Auto columns.
    /// </summary>
    private Border CreateTitleBar(INameScope scope)
    {
        var titleBar = new Border
        {
            Background = SolidBrush(0xFF070B0E),
            BorderBrush = SolidBrush(0xFF2A3238),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10)
        };
        Grid.SetRow(titleBar, 0);
        // TitleBarPointerPressed receives presses anywhere on the title bar that are not handled
        // by a child first, such as a click on a chrome button.
        titleBar.PointerPressed += TitleBarPointerPressed;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 8
        };
        titleBar.Child = layout;

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        brand.Children.Add(new SelrizaMark
        {
            Width = 22,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        });
        brand.Children.Add(new TextBlock
        {
            Text = "Selriza Deployment",
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        layout.Children.Add(brand);

        // The fully transparent background (alpha 0x00) makes the star column hit-testable. A
        // Border with no background would let pointer presses fall through. This way, presses in
        // the empty middle of the bar still reach the title bar's handler.
        var dragArea = new Border { Background = SolidBrush(0x00FFFFFF) };
        Grid.SetColumn(dragArea, 1);
        layout.Children.Add(dragArea);

        // The pill starts with placeholder text. HeadsetConnectionText is the registered name that
        // later code uses to update it.
        var headsetPill = Named(scope, "HeadsetStatusPill", new Border
        {
            Background = SolidBrush(0xFF10161A),
            BorderBrush = SolidBrush(0xFF303940),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 6, 12, 6)
        });
        Grid.SetColumn(headsetPill, 2);
        headsetPill.Child = Named(scope, "HeadsetConnectionText", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Foreground = SolidBrush(0xFFAEB6BE),
            Text = "Headset: checking"
        });
        layout.Children.Add(headsetPill);

        var windowControls = Named(scope, "CustomWindowControls", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        });
        Grid.SetColumn(windowControls, 3);
        // The three window buttons share one StackPanel placed in column 3. Spanning columns 3 to
        // 5 gives that panel all the remaining Auto columns.
        Grid.SetColumnSpan(windowControls, 3);

        // Minimize glyph: a single horizontal stroke from x=2 to x=10 at y=7 inside the 12×12
        // canvas built by CreateChromeButton.
        windowControls.Children.Add(CreateChromeButton(MinimizeClicked, new Path
        {
            Stroke = SolidBrush(0xFFD7DDE2),
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M2,7 L10,7")
        }));

        var maximizeGlyph = new Rectangle
        {
            Width = 7,
            Height = 7,
            Stroke = SolidBrush(0xFFD7DDE2),
            StrokeThickness = 1.3
        };
        // A 7×7 square offset by 2.5 on each axis ends at 9.5. That leaves 2.5 on every side of
        // the 12×12 canvas, so the maximize square is centred.
        Canvas.SetLeft(maximizeGlyph, 2.5);
        Canvas.SetTop(maximizeGlyph, 2.5);
        windowControls.Children.Add(CreateChromeButton(MaximizeClicked, maximizeGlyph));

        // Two diagonals, from (3,3) to (9,9) and from (9,3) to (3,9), cross at (6,6), the centre
        // of the 12×12 canvas, to form the close glyph.
        var closeButton = CreateChromeButton(CloseClicked, new Path
        {
            Stroke = SolidBrush(0xFFD7DDE2),
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M3,3 L9,9 M9,3 L3,9")
        });
        // Adding the extra "close" class on top of "chrome" lets styles target this button
        // separately from minimize and maximize.
        closeButton.Classes.Add("close");
        windowControls.Children.Add(closeButton);

        layout.Children.Add(windowControls);
        return titleBar;
    }

    /// <summary>
    /// Puts any glyph on a fixed 12×12 Canvas, so shapes are placed by Canvas coordinates and every
    /// chrome button gets the same content size. The caller's Click handler is attached before the
    /// button is returned.
    /// </summary>
    private static Button CreateChromeButton(EventHandler<RoutedEventArgs> clicked, Control glyph)
    {
        var canvas = new Canvas { Width = 12, Height = 12 };
        canvas.Children.Add(glyph);

        var button = new Button { Classes = { "chrome" }, Content = canvas };
        button.Click += clicked;
        return button;
    }

    /// <summary>
    /// Row 1 of the root grid, inset by 12 on all sides. Its rows "*,Auto" let the workflow panel
    /// take the remaining height while the toolbar keeps its natural height at the bottom.
    /// </summary>
    private Grid CreateMainArea(INameScope scope)
    {
        var mainArea = new Grid
        {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        Grid.SetRow(mainArea, 1);

        mainArea.Children.Add(CreateWorkflowPanel(scope));
        mainArea.Children.Add(CreateToolbar(scope));
        return mainArea;
    }

    private Border CreateWorkflowPanel(INameScope scope)
    {
        var panel = new Border { Classes = { "panel" } };
        Grid.SetRow(panel, 0);

        // Rows, in order: 0 step navigation, 1 title, 2 body text, 3 status stack, 4 content
        // region (the only star row, so it absorbs spare height), 5 details. Each child is placed
        // with Grid.SetRow, except the navigation row, which uses the default row 0.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            RowSpacing = 0
        };
        panel.Child = layout;

        layout.Children.Add(CreateStepNavigationRow(scope));

        var title = Named(scope, "MainTitleText", new TextBlock
        {
            Text = "Getting things ready",
            Classes = { "h1" },
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow(title, 1);
        layout.Children.Add(title);

        var body = Named(scope, "MainBodyText", new TextBlock
        {
            Text = "The app is checking the release files and connected headset.",
            Classes = { "body" },
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow(body, 2);
        layout.Children.Add(body);

        layout.Children.Add(CreateStatusStack(scope));
        layout.Children.Add(CreateContentRegion(scope));

        // DetailsBorder itself is visible and stays in row 5. Only the inner DetailsBox starts
        // hidden.
        var detailsBorder = Named(scope, "DetailsBorder", new Border { Classes = { "card" } });
        Grid.SetRow(detailsBorder, 5);
        // A read-only, multi-line monospace box whose height is kept between 130 and 190 pixels
        // when shown. Once longer text reaches the maximum, it scrolls inside the box instead of
        // growing the panel.
        detailsBorder.Child = Named(scope, "DetailsBox", new TextBox
        {
            IsVisible = false,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            MinHeight = 130,
            MaxHeight = 190
        });
        layout.Children.Add(detailsBorder);

        return panel;
    }

    /// <summary>
    /// Sits in row 0 of the workflow grid by default. Column 0 (*) holds the step indicator, and
    /// columns 1 and 2 (Auto) hold Back and Start Over at the right edge.
    /// </summary>
    private Grid CreateStepNavigationRow(INameScope scope)
    {
        var row = Named(scope, "StepNavigationRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 18)
        });

        var steps = Named(scope, "WorkflowStepsPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The array order fixes the step numbers. "Content" becomes step 1 and "Update" becomes
        // step 5, and these numbers go into the WorkflowStepN and WorkflowLabelN names.
        string[] labels = { "Content", "Local files", "Headset", "Analytics", "Update" };
        for (int i = 0; i < labels.Length; i++)
        {
            // Each connector is added before every step except the first, so the panel order is
            // step1, connector1, step2, …, connector4, step5. That gives nine children, with
            // connector i sitting between steps i and i+1.
            if (i > 0)
            {
                steps.Children.Add(CreateWorkflowConnector(scope, i));
            }
            steps.Children.Add(CreateWorkflowStep(scope, i + 1, labels[i]));
        }
        row.Children.Add(steps);

        // EyebrowText has no column set, so it shares column 0 with the step panel. It starts
        // hidden.
        row.Children.Add(Named(scope, "EyebrowText", new TextBlock { IsVisible = false }));

        var backButton = Named(scope, "BackStepButton", new Button { Content = "Back" });
        Grid.SetColumn(backButton, 1);
        backButton.Click += BackStepClicked;
        row.Children.Add(backButton);

        var startOverButton = Named(scope, "StartOverButton", new Button { Content = "Start Over" });
        Grid.SetColumn(startOverButton, 2);
        startOverButton.Click += StartOverClicked;
        row.Children.Add(startOverButton);

        return row;
    }

    /// <summary>
    /// Returns a 72-pixel-wide column with a numbered circle above its label. The fixed width keeps
    /// all five steps evenly spaced whatever the label length.
    /// </summary>
    private static StackPanel CreateWorkflowStep(INameScope scope, int number, string label)
    {
        var step = new StackPanel { Width = 72, Spacing = 4 };

        // A 22×22 Border with corner radius 11 (half its size) draws as a circle. Registering it
        // as WorkflowStep{number} lets the WorkflowStepN properties restyle each circle.
        step.Children.Add(Named(scope, $"WorkflowStep{number}", new Border
        {
            Width = 22,
            Height = 22,
            Background = SolidBrush(0xFF10161A),
            BorderBrush = SolidBrush(0xFF303940),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        }));

        step.Children.Add(Named(scope, $"WorkflowLabel{number}", new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        }));

        return step;
    }

    /// <summary>
    /// The connector is 26×2, top-aligned with a 10-pixel top margin, so it covers y=10 to 12. That
    /// is the vertical centre (11) of the 22-pixel step circles it joins.
    /// </summary>
    private static Border CreateWorkflowConnector(INameScope scope, int number)
    {
        return Named(scope, $"WorkflowConnector{number}", new Border
        {
            Width = 26,
            Height = 2,
            Background = SolidBrush(0xFF303940),
            Margin = new Thickness(0, 10, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        });
    }

    /// <summary>
    /// Row 3 of the workflow grid, stacked top to bottom: the offline warning, the ADB update bar,
    /// the environment health warning, then the progress panel. Everything except the progress
    /// panel starts hidden.
    /// </summary>
    private StackPanel CreateStatusStack(INameScope scope)
    {
        var stack = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(stack, 3);

        // CreateWarningBorder gives the offline notice and the environment health notice the same
        // hidden, amber-styled card under their own names.
        stack.Children.Add(CreateWarningBorder(scope, "OfflineModeBorder", "OfflineModeText"));

        var adbUpdateBorder = Named(scope, "AdbUpdateBorder", new Border
        {
            IsVisible = false,
            Background = SolidBrush(0xFF12191D),
            BorderBrush = SolidBrush(0xFF303940),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5)
        });
        // Message text fills the star column and wraps, while the "Install update" button keeps
        // its natural width in the Auto column on the right.
        var adbUpdateLayout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        adbUpdateLayout.Children.Add(Named(scope, "AdbUpdateText", new TextBlock
        {
            Foreground = SolidBrush(0xFFC9B56E),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }));
        var adbUpdateButton = Named(scope, "AdbUpdateButton", new Button
        {
            Classes = { "module-action" },
            Content = "Install update"
        });
        Grid.SetColumn(adbUpdateButton, 1);
        adbUpdateButton.Click += InstallAdbUpdateClicked;
        adbUpdateLayout.Children.Add(adbUpdateButton);
        adbUpdateBorder.Child = adbUpdateLayout;
        stack.Children.Add(adbUpdateBorder);

        stack.Children.Add(CreateWarningBorder(scope, "EnvironmentHealthBorder", "EnvironmentHealthText"));

        var progressPanel = Named(scope, "ProgressPanel", new StackPanel { Spacing = 5 });

        // ProgressBar and ProgressSweepClip are both children of this grid with no row or column,
        // so they overlap in one 10-pixel cell. ClipToBounds trims anything drawn past the track.
        var progressTrack = Named(scope, "ProgressTrack", new Grid
        {
            Height = 10,
            ClipToBounds = true
        });
        // The 0 to 100 range means values set elsewhere are read as percentages. The bar starts
        // indeterminate because no progress is known while the first checks run.
        progressTrack.Children.Add(Named(scope, "ProgressBar", new ProgressBar
        {
            Height = 10,
            Minimum = 0,
            Maximum = 100,
            Foreground = SolidBrush(0xFF00E889),
            Background = SolidBrush(0xFF3C454B),
            IsIndeterminate = true
        }));

        // Starts at width 0, and ClipToBounds hides everything inside it. The sweep therefore
        // stays unseen until this clip's width grows, and it can never draw past that width.
        // IsHitTestVisible=false lets pointer input pass through to the bar.
        var sweepClip = Named(scope, "ProgressSweepClip", new Grid
        {
            Width = 0,
            Height = 10,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        });
        // A 64-pixel band, left-aligned inside the clip, with Opacity 0. Its gradient is fully
        // transparent at both ends and partly opaque white at the midpoint (alpha 0x99), so it
        // fades in and out at its edges.
        sweepClip.Children.Add(Named(scope, "ProgressSweep", new Border
        {
            Width = 64,
            Height = 10,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00FFFFFF), 0),
                    new GradientStop(Color.FromUInt32(0x99EFFFF8), 0.5),
                    new GradientStop(Color.FromUInt32(0x00FFFFFF), 1)
                }
            }
        }));
        progressTrack.Children.Add(sweepClip);
        progressPanel.Children.Add(progressTrack);

        // Starts hidden with empty text and wraps long messages.
        progressPanel.Children.Add(Named(scope, "ProgressText", new TextBlock
        {
            Text = "",
            Classes = { "muted" },
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        }));

        // A green-styled card inside the progress panel, so it shows or hides with that panel's
        // area. It starts hidden.
        progressPanel.Children.Add(Named(scope, "CacheValidationBorder", new Border
        {
            IsVisible = false,
            Background = SolidBrush(0xFF10251D),
            BorderBrush = SolidBrush(0xFF1F7A4E),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Child = Named(scope, "CacheValidationText", new TextBlock
            {
                Foreground = SolidBrush(0xFF57E69A),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            })
        }));

        stack.Children.Add(progressPanel);
        return stack;
    }

    /// <summary>
    /// Registers two names, the outer border as borderName and its wrapped text as textName. This
    /// lets the caller give each warning its own pair of lookup properties. Both share the hidden,
    /// amber-styled look.
    /// </summary>
    private static Border CreateWarningBorder(INameScope scope, string borderName, string textName)
    {
        return Named(scope, borderName, new Border
        {
            IsVisible = false,
            Background = SolidBrush(0xFF3B2411),
            BorderBrush = SolidBrush(0xFFC47A21),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Child = Named(scope, textName, new TextBlock
            {
                Foreground = SolidBrush(0xFFF4C95D),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            })
        });
    }

    /// <summary>
    /// Row 4 of the workflow grid, the star row. Its own rows are summary (Auto), install map,
    /// cleanup review (Auto), analytics setup (Auto), and release catalog (*), with 8 pixels
    /// between rows.
    /// </summary>
    private Grid CreateContentRegion(INameScope scope)
    {
        var region = Named(scope, "ContentRegionGrid", new Grid { RowSpacing = 8 });
        Grid.SetRow(region, 4);
        region.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Row 1 is a fixed 0 pixels, not Auto. The install map placed there gets no height from
        // this definition, even when IsVisible is true, until this RowDefinition's height is
        // changed.
        region.RowDefinitions.Add(new RowDefinition(new GridLength(0, GridUnitType.Pixel)));
        region.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        region.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        region.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        // No row is set, so the summary card falls in row 0. It is the only card in the region
        // that starts visible.
        region.Children.Add(Named(scope, "SummaryBorder", new Border
        {
            Classes = { "card" },
            Child = Named(scope, "SummaryText", new TextBlock
            {
                Text = "Starting checks...",
                Classes = { "body" },
                TextWrapping = TextWrapping.Wrap
            })
        }));

        var installMapPanel = Named(scope, "InstallMapPanel", new Border
        {
            Classes = { "card" },
            IsVisible = false
        });
        Grid.SetRow(installMapPanel, 1);
        var installMapLayout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8
        };
        installMapLayout.Children.Add(Named(scope, "InstallMapTitleText", new TextBlock
        {
            Text = "Update path",
            Classes = { "h2" }
        }));
        // Horizontal scrolling is disabled, so step content is measured at the panel's width and
        // wraps. Vertical scrolling appears only when needed.
        var installStepScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Named(scope, "InstallStepPanel", new StackPanel { Spacing = 0 })
        };
        Grid.SetRow(installStepScroller, 1);
        installMapLayout.Children.Add(installStepScroller);
        installMapPanel.Child = installMapLayout;
        region.Children.Add(installMapPanel);

        // Row 2, hidden initially. The instructional text is fixed here, and the per-item entries
        // go into CleanupListPanel.
        var cleanupPanel = Named(scope, "CleanupReviewPanel", new Border
        {
            Classes = { "card" },
            IsVisible = false
        });
        Grid.SetRow(cleanupPanel, 2);
        var cleanupSection = new StackPanel { Classes = { "section" } };
        cleanupSection.Children.Add(new TextBlock
        {
            Text = "Content not selected for this headset",
            Classes = { "h2" }
        });
        cleanupSection.Children.Add(new TextBlock
        {
            Text = "Select anything you want removed. Items left unticked will stay on the headset.",
            Classes = { "muted" }
        });
        cleanupSection.Children.Add(Named(scope, "CleanupListPanel", new StackPanel { Spacing = 5 }));
        cleanupPanel.Child = cleanupSection;
        region.Children.Add(cleanupPanel);

        region.Children.Add(CreateAnalyticsSetupPanel(scope));

        // Row 4 takes the star height, so the catalog's ScrollViewer is given all leftover space
        // and scrolls when the release list in ReleaseListPanel is taller.
        var catalogScroller = Named(scope, "CatalogScrollViewer", new ScrollViewer { IsVisible = false });
        Grid.SetRow(catalogScroller, 4);
        var catalogSection = new StackPanel { Classes = { "section" } };
        catalogSection.Children.Add(Named(scope, "ReleaseListPanel", new StackPanel { Spacing = 8 }));
        catalogScroller.Content = catalogSection;
        region.Children.Add(catalogScroller);

        return region;
    }

    /// <summary>
    /// Row 3 of the content region, hidden initially. Holds the required tenant and headset ID
    /// fields and an optional event ID.
    /// </summary>
    private Border CreateAnalyticsSetupPanel(INameScope scope)
    {
        var panel = Named(scope, "AnalyticsSetupPanel", new Border
        {
            Classes = { "card" },
            IsVisible = false
        });
        Grid.SetRow(panel, 3);

        var section = new StackPanel
        {
            Classes = { "section" },
            Spacing = 12
        };

        var heading = new StackPanel { Spacing = 3 };
        heading.Children.Add(new TextBlock
        {
            Text = "Analytics setup",
            Classes = { "h2" }
        });
        heading.Children.Add(new TextBlock
        {
            Text = "Tenant and headset ID are required. Event ID is optional.",
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap
        });
        section.Children.Add(heading);

        var tenantField = new StackPanel { Spacing = 5 };
        tenantField.Children.Add(new TextBlock
        {
            Text = "Tenant *",
            FontWeight = FontWeight.SemiBold
        });
        // Editable, so a tenant can be typed as well as picked. DisplayMemberBinding shows each
        // item's Name property in the list.
        var tenantComboBox = Named(scope, "TenantComboBox", new ComboBox
        {
            IsEditable = true,
            DisplayMemberBinding = new Binding("Name")
        });
        // Typing into an editable ComboBox need not change SelectedItem, so KeyUp is wired to the
        // same handler as SelectionChanged. That way both picking and typing re-run
        // AnalyticsRequiredValueChanged.
        tenantComboBox.SelectionChanged += AnalyticsRequiredValueChanged;
        tenantComboBox.KeyUp += AnalyticsRequiredValueChanged;
        tenantField.Children.Add(tenantComboBox);
        tenantField.Children.Add(Named(scope, "TenantLockedNote", new TextBlock
        {
            Text = "Set by your access key.",
            Classes = { "muted" },
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        }));
        section.Children.Add(tenantField);

        // Two equal star columns put headset ID and event ID side by side at half width each, 12
        // pixels apart.
        var idFields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12
        };

        var headsetField = new StackPanel { Spacing = 5 };
        headsetField.Children.Add(new TextBlock
        {
            Text = "Headset ID *",
            FontWeight = FontWeight.SemiBold
        });
        var headsetIdTextBox = Named(scope, "HeadsetIdTextBox", new TextBox());
        // Only the two required fields, tenant and headset ID, raise
        // AnalyticsRequiredValueChanged. EventIdTextBox gets no handler here.
        headsetIdTextBox.TextChanged += AnalyticsRequiredValueChanged;
        headsetField.Children.Add(headsetIdTextBox);
        idFields.Children.Add(headsetField);

        var eventField = new StackPanel { Spacing = 5 };
        Grid.SetColumn(eventField, 1);
        eventField.Children.Add(new TextBlock
        {
            Text = "Event ID (optional)",
            FontWeight = FontWeight.SemiBold
        });
        eventField.Children.Add(Named(scope, "EventIdTextBox", new TextBox()));
        idFields.Children.Add(eventField);

        section.Children.Add(idFields);

        section.Children.Add(Named(scope, "AnalyticsSetupStatusText", new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap
        }));

        panel.Child = section;
        return panel;
    }

    /// <summary>
    /// Row 1 of the main area. Columns 0 to 4 are Auto buttons, column 5 (*) holds the
    /// unverified-cache checkbox and absorbs spare width, and columns 6 and 7 are "Continue Anyway"
    /// and the primary button, pinned to the right.
    /// </summary>
    private Border CreateToolbar(INameScope scope)
    {
        var toolbar = new Border
        {
            Classes = { "toolbar" },
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(toolbar, 1);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 8
        };
        toolbar.Child = layout;

        // No column is set, so this button sits in column 0.
        var changeFolderButton = Named(scope, "ChangeFolderButton", new Button { Content = "Change local storage folder" });
        changeFolderButton.Click += ChangeFolderClicked;
        layout.Children.Add(changeFolderButton);

        var openFolderButton = Named(scope, "OpenFolderButton", new Button { Content = "Open local storage folder" });
        Grid.SetColumn(openFolderButton, 1);
        openFolderButton.Click += OpenFolderClicked;
        layout.Children.Add(openFolderButton);

        var detailsButton = Named(scope, "DetailsButton", new Button { Content = "Show Details" });
        Grid.SetColumn(detailsButton, 2);
        detailsButton.Click += DetailsClicked;
        layout.Children.Add(detailsButton);

        var changeAccessKeyButton = Named(scope, "ChangeAccessKeyButton", new Button { Content = "Change access key" });
        Grid.SetColumn(changeAccessKeyButton, 3);
        changeAccessKeyButton.Click += ChangeAccessKeyClicked;
        layout.Children.Add(changeAccessKeyButton);

        // Starts hidden, with the "primary" style class.
        var updateAppButton = Named(scope, "UpdateAppButton", new Button
        {
            Classes = { "primary" },
            IsVisible = false,
            Content = "Update available"
        });
        Grid.SetColumn(updateAppButton, 4);
        updateAppButton.Click += UpdateAppClicked;
        layout.Children.Add(updateAppButton);

        var confirmPanel = new StackPanel
        {
            Classes = { "tight" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(confirmPanel, 5);
        // The checkbox content is a named TextBlock rather than a plain string, so its text and
        // colour can be reached through ConfirmUnverifiedCacheText.
        var confirmCheckBox = Named(scope, "ConfirmUnverifiedCacheCheckBox", new CheckBox
        {
            IsVisible = false,
            Content = Named(scope, "ConfirmUnverifiedCacheText", new TextBlock
            {
                Text = "I understand these files may be incorrect or out of date",
                Foreground = SolidBrush(0xFFF5F7FA)
            })
        });
        // Click, not a change of IsChecked, drives the handler. It fires on user interaction, so
        // setting IsChecked from code does not raise ConfirmUnverifiedCacheChanged.
        confirmCheckBox.Click += ConfirmUnverifiedCacheChanged;
        confirmPanel.Children.Add(confirmCheckBox);
        layout.Children.Add(confirmPanel);

        var continueUnverifiedButton = Named(scope, "ContinueUnverifiedButton", new Button
        {
            Content = "Continue Anyway",
            IsVisible = false
        });
        Grid.SetColumn(continueUnverifiedButton, 6);
        continueUnverifiedButton.Click += ContinueUnverifiedClicked;
        layout.Children.Add(continueUnverifiedButton);

        // MinWidth 176 keeps the main action button from shrinking when its text changes to a
        // shorter label.
        var primaryButton = Named(scope, "PrimaryButton", new Button
        {
            Classes = { "primary" },
            Content = "Continue",
            MinWidth = 176
        });
        Grid.SetColumn(primaryButton, 7);
        primaryButton.Click += PrimaryClicked;
        layout.Children.Add(primaryButton);

        return toolbar;
    }

    /// <summary>
    /// Wraps dialog content in a centred 460-pixel card on a full-window backdrop that is black
    /// with partial alpha. The backdrop has a background, so while visible it takes pointer presses
    /// aimed at the controls beneath it. zIndex decides which overlay is drawn on top.
    /// </summary>
    private static Border CreateOverlay(INameScope scope, string name, int zIndex, StackPanel content)
    {
        var overlay = Named(scope, name, new Border
        {
            ZIndex = zIndex,
            IsVisible = false,
            Background = SolidBrush(0xB6000000),
            Child = new Border
            {
                Classes = { "card" },
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(22),
                Child = content
            }
        });
        // Spanning both root rows makes the backdrop cover the title bar as well as the main area.
        // Without the span it would cover only row 0.
        Grid.SetRowSpan(overlay, 2);
        return overlay;
    }

    /// <summary>
    /// The shared right-aligned row for dialog buttons. Buttons are added in order, so Cancel or
    /// Close comes first and the primary action sits at the far right.
    /// </summary>
    private static StackPanel CreateDialogButtonRow()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0)
        };
    }

    /// <summary>
    /// Drawn at ZIndex 10. Only the message text is named, and the two buttons are reached only
    /// through their click handlers.
    /// </summary>
    private Border CreateUpdateConfirmationOverlay(INameScope scope)
    {
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Start update?",
            Classes = { "h2" }
        });
        content.Children.Add(Named(scope, "UpdateConfirmationText", new TextBlock
        {
            Classes = { "body" },
            TextWrapping = TextWrapping.Wrap
        }));

        var buttons = CreateDialogButtonRow();
        var cancelButton = new Button { Content = "Cancel" };
        cancelButton.Click += CancelUpdateClicked;
        buttons.Children.Add(cancelButton);
        var confirmButton = new Button
        {
            Classes = { "primary" },
            Content = "Start Update"
        };
        confirmButton.Click += ConfirmUpdateClicked;
        buttons.Children.Add(confirmButton);
        content.Children.Add(buttons);

        return CreateOverlay(scope, "UpdateConfirmationOverlay", 10, content);
    }

    /// <summary>
    /// Drawn at ZIndex 20, above the update confirmation overlay's 10, so this dialog stays on top
    /// if both are visible at once.
    /// </summary>
    private Border CreateAccessKeyOverlay(INameScope scope)
    {
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Enter your access key",
            Classes = { "h2" }
        });
        content.Children.Add(Named(scope, "AccessKeyMessageText", new TextBlock
        {
            Classes = { "body" },
            TextWrapping = TextWrapping.Wrap
        }));

        // AccessKeyInputKeyDown receives key presses while this box has focus. The Watermark shows
        // only while the box is empty.
        var accessKeyInput = Named(scope, "AccessKeyInput", new TextBox { Watermark = "revk_..." });
        accessKeyInput.KeyDown += AccessKeyInputKeyDown;
        content.Children.Add(accessKeyInput);

        // Hidden until an error is to be shown. Its distinct foreground separates it from the
        // message text above, which shares the same "body" class.
        content.Children.Add(Named(scope, "AccessKeyErrorText", new TextBlock
        {
            Classes = { "body" },
            TextWrapping = TextWrapping.Wrap,
            Foreground = SolidBrush(0xFFFF9B9B),
            IsVisible = false
        }));

        var buttons = CreateDialogButtonRow();
        var cancelButton = Named(scope, "AccessKeyCancelButton", new Button { Content = "Close" });
        cancelButton.Click += CancelAccessKeyClicked;
        buttons.Children.Add(cancelButton);
        var saveButton = Named(scope, "AccessKeySaveButton", new Button
        {
            Classes = { "primary" },
            MinWidth = 150,
            Content = "Save and Continue"
        });
        saveButton.Click += SaveAccessKeyClicked;
        buttons.Children.Add(saveButton);
        content.Children.Add(buttons);

        return CreateOverlay(scope, "AccessKeyOverlay", 20, content);
    }
}
