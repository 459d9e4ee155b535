/*
 * Hosts the provisioning workflow's main window and the mutable state it shares. The constructor
 * loads settings, applies the managed adb path and creates an ADB deployment session. Opening the
 * window starts connection monitoring, the library-loading workflow and an app update check.
 * Closing stops the timers and disposes the session. Protected ADB access pauses the connection
 * timer and runs under a single-entry lock while a runner is acquired from the session. Recovery
 * progress from that session reaches the UI thread, where it updates install progress, headset
 * status and the details text.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Analytics;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 PlaySound flag: the first argument is an in-memory sound image rather than a file
    /// name.
    /// </summary>
    private const int SoundMemory = 0x00000004;
    /// <summary>
    /// Win32 PlaySound flag: play no default system sound when the given sound cannot be played.
    /// </summary>
    private const int SoundNoDefault = 0x00000002;
    /// <summary>
    /// The 2L literal forces long arithmetic, because 2 * 1024 * 1024 * 1024 = 2,147,483,648
    /// exceeds int.MaxValue.
    /// </summary>
    private const long HeadsetStorageReserveBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Busy state is a depth counter rather than a flag, so it stays true until every increment has
    /// been matched and the count is back at zero.
    /// </summary>
    private bool IsBusy => _busyDepth > 0;
    private IReadOnlyList<CacheFileCheck> _cacheChecks = [];
    private readonly AppUpdateService _appUpdates = new();
    private readonly DownloadRateEstimator _downloadRateEstimator = new();
    private readonly DownloadRateEstimator _installRateEstimator = new();
    private readonly Queue<DownloadDiagnostic> _downloadDiagnostics = new();
    /// <summary>
    /// Headset file paths compare case-sensitively, while app identifiers in the next set ignore
    /// case.
    /// </summary>
    private readonly HashSet<string> _checkedHeadsetFiles = new(StringComparer.Ordinal);
    private readonly HashSet<string> _checkedHeadsetApps = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _cleanupRemovalIds = new(StringComparer.Ordinal);
    private readonly List<CleanupCandidate> _unselectedAppCandidates = [];
    private readonly HashSet<string> _completedInstallPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completedInstallReleaseIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _completedAppInstallReleaseIds = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<LearningHubTenant> _analyticsTenants = [];
    /// <summary>
    /// Windows-only import of winmm's wide-character PlaySound, called with a byte buffer so
    /// SoundMemory must be set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)]
    private static extern bool PlaySound(byte[] sound, nint module, int flags);
    /// <summary>
    /// Static, so the loaded connection sound is shared by every window instance.
    /// </summary>
    private static byte[]? s_headsetConnectionSoundBytes;

    private readonly string _workspaceRoot;
    private readonly string _settingsPath;
    private readonly List<DeploymentTarget> _deploymentTargets = [];
    private readonly Queue<string> _adbRecoveryHistory = new();
    /// <summary>
    /// A semaphore with an initial and maximum count of one acts as an async mutex around session
    /// acquisition.
    /// </summary>
    private readonly SemaphoreSlim _adbDiscoveryLock = new(1, 1);
    private ProvisionerUserSettings _settings;
    private ProvisionerAppCatalog? _catalog;
    private LearningHubReleaseCatalog? _library;
    private LearningHubRelease? _selectedRelease;
    private bool _allowUnverifiedCache;
    private bool _offlineMode;
    private bool _accessKeyRejected;
    private bool _appUpdateAvailable;
    private DateTimeOffset? _offlineLibrarySavedAt;
    private string? _offlineReason;
    private AdbEnvironmentInfo? _adbEnvironment;
    private PlatformToolsVersion? _latestStablePlatformToolsVersion;
    private string? _adbEnvironmentError;
    private string? _platformToolsReleaseCheckNote;
    private ReleaseManifest? _manifest;
    private VerificationSummary? _localSummary;
    private HeadsetPreflightResult? _preflight;
    private InstallPlan? _installPlan;
    private string? _selectedSerial;
    private WorkflowState _state;
    private int _busyDepth;
    private bool _installApk;
    private bool _installConfirmed;
    private InstallProgress? _installProgress;
    private string? _lastError;
    private DispatcherTimer? _connectionTimer;
    private DispatcherTimer? _headsetConnectionCueTimer;
    private DateTimeOffset _headsetConnectionCueStartedAt;
    private HeadsetConnectionState _headsetConnectionState;
    private DispatcherTimer? _installHeartbeatTimer;
    private DateTimeOffset? _installStartedAt;
    private DateTimeOffset? _installProgressUpdatedAt;
    private double _progressSweepOffset;
    private string? _checkingAppKey;
    private string? _activeInstallReleaseId;
    private bool _appInstallCompleted;
    private string? _sharedStorageAccessStatus;
    private bool _analyticsTenantChoiceAllowed;
    private SharedAnalyticsState? _analyticsState;
    private SharedAnalyticsSetup? _loadedAnalyticsSetup;
    private bool _analyticsSetupFound;
    private bool _analyticsSetupAttempted;
    private bool _analyticsSetupLoading;
    private bool _adbUpdateInstalling;
    private string? _adbUpdateStatus;
    private WorkflowState? _failedDuringState;
    private AdbDeploymentSession? _adbSession;

    public MainWindow()
    {
        InitializeComponent();
        ConfigurePlatformChrome();
        // Settings load before the adb path is applied, and both precede ConfigureAdbSession,
        // which resolves the adb path through AdbCommandRunner.FindAdbPath when it builds the
        // session.
        _workspaceRoot = FindWorkspaceRoot(Environment.CurrentDirectory);
        _settingsPath = GetSettingsPath();
        _settings = LoadSettings();
        ApplyManagedAdbPath();
        ConfigureAdbSession();

        // Monitoring and loading wait until the window is opened, so UI updates have a visible
        // window to act on.
        Opened += (_, _) =>
        {
            StartConnectionMonitor();
            Start();
            CheckForAppUpdateAsync();
        };
        // Timers stop before the session is disposed, so neither polling nor the install heartbeat
        // runs against a disposed session.
        Closing += (_, _) =>
        {
            _connectionTimer?.Stop();
            _headsetConnectionCueTimer?.Stop();
            StopInstallHeartbeat();
            _adbSession?.Dispose();
        };
    }

    private void ConfigurePlatformChrome()
    {
        // macOS keeps native window decorations and hides the custom window controls, and the
        // title is blanked.
        if (OperatingSystem.IsMacOS())
        {
            SystemDecorations = SystemDecorations.Full;
            CustomWindowControls.IsVisible = false;
            Title = "";
            return;
        }

        // Other platforms draw their own chrome over a border-only window and keep it resizable.
        SystemDecorations = SystemDecorations.BorderOnly;
        CanResize = true;
    }

    private async void Start()
    {
        // The flag is cleared before loading, so a rejection from an earlier attempt cannot reopen
        // the access key overlay.
        _accessKeyRejected = false;
        await RunAsync(WorkflowState.LoadingLibrary, async () =>
        {
            await LoadLibraryWithOfflineFallbackAsync();
            if (_accessKeyRejected)
            {
                ShowAccessKeyOverlay(ProvisionerKeyStore.Read() is not null);
            }
            // Migrates an old single-release selection into ReleaseSelections, but only while that
            // list is empty, then saves so the migration is persisted.
            if (_settings.ReleaseSelections.Length == 0 && !string.IsNullOrWhiteSpace(_settings.SelectedReleaseId))
            {
                _settings = _settings with { ReleaseSelections =
                [
                    new ProvisionerReleaseSelection
                    {
                        ReleaseId = _settings.SelectedReleaseId,
                        ModuleIds = _settings.SelectedModuleIds,
                        ModulesSelectionConfigured = _settings.ModulesSelectionConfigured,
                    },
                ]};
                SaveSettings();
            }
            // Null when no release is selected.
            _selectedRelease = GetSelectedReleases().FirstOrDefault();
            LoadCatalog();
            // Without a library root the user must choose a folder first; otherwise browsing
            // starts.
            SetState(string.IsNullOrWhiteSpace(_settings.LibraryRoot)
                ? WorkflowState.ChooseFolder
                : WorkflowState.Browse);
            // The environment refresh is started but not awaited, so the loading state can finish
            // without waiting for it.
            _ = RefreshEnvironmentAsync();
        });
    }

    private async Task CaptureAdbEnvironmentAsync(AdbCommandRunner adb)
    {
        try
        {
            // On success any earlier error is cleared; on failure the previous environment info is
            // kept and only the error message changes.
            _adbEnvironment = await new AdbEnvironmentInspector().InspectAsync(adb, includeServer: true);
            _adbEnvironmentError = null;
        }
        catch (Exception ex)
        {
            // The innermost exception's message is stored rather than rethrown, and the view
            // refreshes in both cases.
            _adbEnvironmentError = ex.GetBaseException().Message;
        }

        UpdateView();
    }

    private void ConfigureAdbSession()
    {
        // Any existing session is disposed before being replaced, so at most one session exists at
        // a time.
        _adbSession?.Dispose();
        var recoveryProgress = new Progress<AdbRecoveryProgress>(recovery =>
        {
            // Reports arriving on the UI thread are handled directly; others are posted to it,
            // because the handler touches controls.
            if (Dispatcher.UIThread.CheckAccess())
            {
                ReportAdbRecoveryProgress(recovery);
            }
            else
            {
                Dispatcher.UIThread.Post(() => ReportAdbRecoveryProgress(recovery));
            }
        });
        _adbSession = new AdbDeploymentSession(AdbCommandRunner.FindAdbPath(), recoveryProgress);
    }

    private AdbCommandRunner CreateAdbRunner()
    {
        // Falls back to a standalone runner when there is no session or the session is not active.
        return _adbSession?.IsActive == true ? _adbSession.CreateRunner() : new AdbCommandRunner();
    }

    private async Task<AdbCommandRunner> AcquireProtectedAdbAsync()
    {
        if (_adbSession is null) ConfigureAdbSession();
        // The connection timer pauses so its polling cannot interleave with acquisition; the
        // finally block restarts it and releases the lock even if acquisition throws.
        _connectionTimer?.Stop();
        await _adbDiscoveryLock.WaitAsync();
        try
        {
            // The lock covers only acquisition; giving the connection back is done separately
            // through ReleaseProtectedAdbAsync.
            return await _adbSession!.AcquireAsync();
        }
        finally
        {
            _adbDiscoveryLock.Release();
            _connectionTimer?.Start();
        }
    }

    private async Task ReleaseProtectedAdbAsync()
    {
        if (_adbSession is not null) await _adbSession.ReleaseAsync();
    }

    private void ReportAdbRecoveryProgress(AdbRecoveryProgress recovery)
    {
        var line = $"{DateTimeOffset.Now:HH:mm:ss} {recovery.Stage}: {recovery.Message}";
        _adbRecoveryHistory.Enqueue(line);
        while (_adbRecoveryHistory.Count > 20) _adbRecoveryHistory.Dequeue();

        if (_state is WorkflowState.Checking or WorkflowState.Installing)
        {
            // Replaces the stage and message but carries over the previous path and counters,
            // defaulting counts and bytes to 0 when there was no earlier progress.
            _installProgress = new InstallProgress(recovery.Stage, recovery.Message,
                _installProgress?.RelativePath,
                _installProgress?.CompletedItems ?? 0,
                _installProgress?.TotalItems ?? 0,
                _installProgress?.CompletedBytes ?? 0,
                _installProgress?.TotalBytes ?? 0);
            _installProgressUpdatedAt = DateTimeOffset.Now;
            UpdateInstallStageText();
            UpdateInstallProgressView();
            RenderInstallMap();
        }

        // Headset status is inferred from case-insensitive substrings of the stage; "interrupted"
        // is tested first, so a stage containing both words shows reconnecting.
        if (recovery.Stage.Contains("interrupted", StringComparison.OrdinalIgnoreCase))
        {
            SetHeadsetConnectionStatus(HeadsetConnectionState.Checking, "Headset: reconnecting");
        }
        else if (recovery.Stage.Contains("reconnected", StringComparison.OrdinalIgnoreCase)
            || recovery.Stage.Contains("connection protected", StringComparison.OrdinalIgnoreCase))
        {
            SetHeadsetConnectionStatus(HeadsetConnectionState.Connected, "Headset: connected");
        }

        // The details text is rebuilt on every report so it includes the newest recovery line.
        DetailsBox.Text = BuildDetails();
    }
}
