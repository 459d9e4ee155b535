/*
 * Holds the workflow and display state enums and the ADB environment check.
 * RefreshEnvironmentAsync inspects the adb client and server. It then asks online for the latest
 * stable Platform Tools version only when the saved answer is missing or at least 24 hours old,
 * falling back to the saved value on network or data errors. The results are applied on the UI
 * thread, where they feed BuildDetails and the view. The managed ADB path saved by an update is
 * put into the process environment so it is used ahead of others.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    private enum HeadsetConnectionState
    {
        Checking = 0,
        Disconnected = 1,
        Connected = 2,
        Unknown = 3
    }

    private enum InstallStepState
    {
        Pending = 0,
        Current = 1,
        Done = 2,
        Warning = 3
    }

    /// <summary>
    /// Each value is given an explicit number. The _state field holds one of these values, and
    /// SetState changes it.
    /// </summary>
    private enum WorkflowState
    {
        Starting = 0,
        LoadingLibrary = 1,
        ChooseFolder = 2,
        Browse = 3,
        CheckingCache = 4,
        CacheNeedsDownload = 5,
        Downloading = 6,
        Checking = 7,
        LocalIssue = 8,
        ConnectHeadset = 9,
        HeadsetIssue = 10,
        ReadyToMark = 11,
        ReviewHeadset = 12,
        AnalyticsSetup = 13,
        ReadyToInstall = 14,
        Installing = 15,
        Done = 16
    }

    /// <summary>
    /// The inspection and the online lookup may fail separately. Each failure is turned into a
    /// message, and both results are still applied together at the end.
    /// </summary>
    private async Task RefreshEnvironmentAsync()
    {
        AdbEnvironmentInfo? environment = null;
        string? environmentError = null;

        try
        {
            environment = await new AdbEnvironmentInspector()
                .InspectAsync(CreateAdbRunner(), includeServer: true);
        }
        catch (Exception exception)
        {
            environmentError = exception.GetBaseException().Message;
        }

        // The saved version is the starting value. It is used if the lookup is skipped or fails.
        PlatformToolsVersion? latestStable = PlatformToolsVersion.TryParse(
            _settings.LatestStablePlatformToolsVersion,
            out PlatformToolsVersion cachedVersion)
            ? cachedVersion
            : null;
        string? releaseCheckNote = null;

        // The lookup runs when it has never been checked or the last check is at least 24 hours
        // old. For example, a check 23 hours ago is reused without going online.
        if (_settings.PlatformToolsVersionCheckedAtUtc is not DateTimeOffset checkedAt
            || DateTimeOffset.UtcNow - checkedAt >= TimeSpan.FromHours(24))
        {
            try
            {
                latestStable = await new PlatformToolsReleaseClient()
                    .GetLatestStableVersionAsync();
                // A successful lookup is saved with its time, so later refreshes within 24 hours
                // skip the network.
                _settings = _settings with
                {
                    LatestStablePlatformToolsVersion = latestStable.Value.ToString(),
                    PlatformToolsVersionCheckedAtUtc = DateTimeOffset.UtcNow
                };
                SaveSettings();
            }
            catch (Exception exception) when (
                exception is HttpRequestException
                or TaskCanceledException
                or IOException
                or InvalidDataException)
            {
                // Only HTTP, cancellation, IO and invalid-data errors are caught here, so any
                // other exception leaves the method. The note says whether a saved value is still
                // in use.
                releaseCheckNote = latestStable is null
                    ? $"Latest stable Platform Tools check unavailable: {exception.GetBaseException().Message}"
                    : $"Using cached stable Platform Tools information because the online check failed: {exception.GetBaseException().Message}";
            }
        }

        // The fields and the view are updated on the UI thread, whichever thread the awaits
        // resumed on.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ApplyEnvironment(environment, environmentError, latestStable, releaseCheckNote);
        });
    }

    private void ApplyEnvironment(
        AdbEnvironmentInfo? environment,
        string? environmentError,
        PlatformToolsVersion? latestStable,
        string? releaseCheckNote)
    {
        _adbEnvironment = environment;
        _adbEnvironmentError = environmentError;
        _latestStablePlatformToolsVersion = latestStable;
        _platformToolsReleaseCheckNote = releaseCheckNote;
        UpdateView();
    }

    /// <summary>An ADB that an earlier update installed is used ahead of any other.</summary>
    private void ApplyManagedAdbPath()
    {
        // A saved path whose file no longer exists is ignored, and the variable is left as it was.
        if (File.Exists(_settings.ManagedAdbPath))
        {
            Environment.SetEnvironmentVariable("SELRIZA_ADB", _settings.ManagedAdbPath, EnvironmentVariableTarget.Process);
        }
    }

    /// <summary>
    /// The tools are kept under the user's local application data, and the folder is created if it
    /// is missing.
    /// </summary>
    private static string GetPlatformToolsInstallRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Selriza Deployment",
        "platform-tools");

    private void InstallAdbUpdateClicked(object? sender, RoutedEventArgs e) => InstallAdbUpdate();
}
