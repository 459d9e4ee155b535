using Velopack;
using Velopack.Sources;

namespace Selriza.Provisioner.Desktop;

/// <summary>
/// Checks the public update feed and applies updates to the installed copy. Velopack handles
/// the package format and the delta against the installed version. This wrapper only reports
/// what it finds, so the plain interface never has to know any of that. <see cref="IsSupported"/>
/// is false when the copy is not an installed one, for example when run straight from a build
/// directory.
/// </summary>
public sealed class AppUpdateService
{
    private const string FeedUrlVariable = "SELRIZA_UPDATE_FEED";
    // The public update feed. It is kept here so the normal install always has an update
    // channel. The environment variable still lets a build override it.
    private const string DefaultFeedUrl = "https://updates.example";

    // Both are null when there is nothing to update: an unsupported copy, or no feed at all.
    private UpdateManager? _manager;
    private UpdateInfo? _pending;

    public static string? FeedUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(FeedUrlVariable)?.Trim();
            var url = string.IsNullOrWhiteSpace(configured) ? DefaultFeedUrl : configured;
            return string.IsNullOrWhiteSpace(url) ? null : url;
        }
    }

    /// <summary>True when this is an installed copy and an update feed is configured.</summary>
    public bool IsSupported => _manager?.IsInstalled == true;

    public string? CurrentVersion => _manager?.CurrentVersion?.ToString();

    public AppUpdateService()
    {
        var feed = FeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
        {
            return;
        }

        try
        {
            _manager = new UpdateManager(new SimpleWebSource(feed));
        }
        catch
        {
            // No manager means updates are unavailable; everything else keeps working.
            _manager = null;
        }
    }

    /// <summary>Looks for a newer release, or for one that has already been downloaded.</summary>
    public async Task<AppUpdateStatus> CheckAsync()
    {
        if (_manager?.IsInstalled != true)
        {
            return new AppUpdateStatus(false, null, null, false);
        }

        // An update that was downloaded in an earlier session only needs applying.
        var pending = _manager.UpdatePendingRestart;
        if (pending is not null)
        {
            return new AppUpdateStatus(true, pending.Version.ToString(), null, true);
        }

        try
        {
            _pending = await _manager.CheckForUpdatesAsync();
            return _pending is null
                ? new AppUpdateStatus(false, null, null, false)
                : new AppUpdateStatus(true, _pending.TargetFullRelease.Version.ToString(), null, false);
        }
        catch (Exception error)
        {
            // A failed check is not a problem for someone who just wants to use the app.
            return new AppUpdateStatus(false, null, error.GetBaseException().Message, false);
        }
    }

    /// <summary>Downloads the update and schedules it to run on the next restart. Null on success.</summary>
    public async Task<string?> DownloadAndScheduleAsync()
    {
        if (_manager is null)
        {
            return "Updates are not available for this copy.";
        }

        try
        {
            var pending = _manager.UpdatePendingRestart;
            if (pending is not null)
            {
                _manager.WaitExitThenApplyUpdates(pending, silent: false, restart: true, restartArgs: null);
                return null;
            }

            if (_pending is null)
            {
                return "There is no update to apply.";
            }

            await _manager.DownloadUpdatesAsync(_pending);
            _manager.WaitExitThenApplyUpdates(_pending, silent: false, restart: true, restartArgs: null);
            return null;
        }
        catch (Exception error)
        {
            return error.GetBaseException().Message;
        }
    }
}
