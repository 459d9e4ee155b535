/*
 * Tracks what an install run has finished, polls the headset connection and animates the status
 * pill, and picks the header title and body text for each workflow state. HandleInstallProgress
 * feeds every report into TrackInstallProgress, which fills the completed path and release sets
 * that ResetInstallRunProgress empties before a new run. A five-second timer calls
 * RefreshHeadsetConnectionAsync, which avoids polling during an active install and reports through
 * SetHeadsetConnectionStatus. A change to connected starts a short colour pulse and, on Windows, a
 * generated chime. The remaining helpers build ADB environment messages and check the saved files
 * before offline use.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Manifest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Velopack;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    private void TrackInstallProgress(InstallProgress progress, string? releaseId, InstallPlan? plan)
    {
        // Stage names are matched as case-insensitive substrings, so any stage mentioning
        // "interrupted" or "recovered" moves the pill to reconnecting or to connected.
        if (progress.Stage.Contains("interrupted", StringComparison.OrdinalIgnoreCase))
        {
            SetHeadsetConnectionStatus(HeadsetConnectionState.Checking, "Headset: reconnecting");
        }
        else if (progress.Stage.Contains("recovered", StringComparison.OrdinalIgnoreCase))
        {
            SetHeadsetConnectionStatus(HeadsetConnectionState.Connected, "Headset: connected");
        }

        // The app counts as installed once the verify stage reports "APK verified", before the run
        // reaches Done.
        if (progress.Stage == "Verifying app"
            && progress.Message.Contains("APK verified", StringComparison.OrdinalIgnoreCase))
        {
            _appInstallCompleted = true;
            if (!string.IsNullOrWhiteSpace(releaseId))
            {
                _completedAppInstallReleaseIds.Add(releaseId);
            }
        }

        // Single copied files are recorded as they finish, keyed by release, so partial progress
        // is known if the run stops.
        if (progress.Stage == "Copying content"
            && progress.Message.StartsWith("Copied", StringComparison.OrdinalIgnoreCase)
            && progress.RelativePath is { Length: > 0 } copiedPath)
        {
            _completedInstallPaths.Add(GetInstallPathKey(releaseId, copiedPath));
        }

        // On Done every push or replace action in the plan is marked complete, which also covers
        // files whose own "Copied" report was never seen.
        if (progress.Stage == "Done" && plan is not null)
        {
            _appInstallCompleted = true;
            if (!string.IsNullOrWhiteSpace(releaseId))
            {
                _completedInstallReleaseIds.Add(releaseId);
                _completedAppInstallReleaseIds.Add(releaseId);
            }

            foreach (var action in plan.Actions.Where(action =>
                action.Kind is InstallActionKind.PushFile or InstallActionKind.ReplaceFile))
            {
                _completedInstallPaths.Add(GetInstallPathKey(releaseId, action.RelativePath));
            }
        }
    }

    /// <summary>
    /// A null release id falls back to "single", so (null, "a/b") gives "single:a/b" and ("r1",
    /// "a/b") gives "r1:a/b".
    /// </summary>
    private static string GetInstallPathKey(string? releaseId, string relativePath) =>
        (releaseId ?? "single") + ":" + relativePath;

    private void ResetInstallRunProgress()
    {
        // Clears every per-run value, including the rate estimator and all completion sets, so a
        // new run starts from nothing. The sweep offset goes back to its starting value.
        _installProgress = null;
        _installStartedAt = null;
        _installProgressUpdatedAt = null;
        _progressSweepOffset = -140;
        _installRateEstimator.Reset();
        _appInstallCompleted = false;
        _completedInstallPaths.Clear();
        _completedInstallReleaseIds.Clear();
        _completedAppInstallReleaseIds.Clear();
        _activeInstallReleaseId = null;
    }

    private void StartConnectionMonitor()
    {
        _connectionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // Each tick awaits the refresh inside an async void handler. Overlapping ticks are dropped
        // by the discovery lock rather than queued.
        _connectionTimer.Tick += async (_, _) => await RefreshHeadsetConnectionAsync();
        _connectionTimer.Start();

        // Check immediately as well, so the pill is useful before the first interval.
        _ = RefreshHeadsetConnectionAsync();
    }

    private async Task RefreshHeadsetConnectionAsync()
    {
        // An active install owns the ADB channel, so polling is skipped while it runs.
        if (_adbSession is { IsActive: true } && IsBusy
            && _state is WorkflowState.Checking or WorkflowState.Installing)
        {
            return;
        }

        // WaitAsync(0) returns false at once when another discovery holds the lock, so this call
        // gives up instead of waiting. Returning before the try also means Release only runs after
        // a successful wait.
        if (!await _adbDiscoveryLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            var devices = await CreateAdbRunner().ListDevicesAsync();
            var readyDevices = devices.Where(item => string.Equals(item.State, "device", StringComparison.OrdinalIgnoreCase)).ToArray();
            // With several ready headsets the pill shows the count in the Unknown style, since no
            // single headset is implied.
            if (readyDevices.Length > 1)
            {
                SetHeadsetConnectionStatus(HeadsetConnectionState.Unknown, $"Headsets: {readyDevices.Length:N0} connected");
                return;
            }

            if (readyDevices.Length == 0)
            {
                // With none ready, the first listed device's state picks the hint: "unauthorized"
                // asks for USB debugging, "offline" reports an offline link, and anything else,
                // including an empty list, reads not connected.
                var state = devices.FirstOrDefault()?.State;
                var text = string.Equals(state, "unauthorized", StringComparison.OrdinalIgnoreCase)
                    ? "Headset: allow USB debugging"
                    : string.Equals(state, "offline", StringComparison.OrdinalIgnoreCase)
                        ? "Headset: connection offline"
                        : "Headset: not connected";
                SetHeadsetConnectionStatus(HeadsetConnectionState.Disconnected, text);
                return;
            }

            SetHeadsetConnectionStatus(HeadsetConnectionState.Connected, "Headset: connected");
        }
        catch
        {
            // Any failure to list devices leaves the pill in the Unknown state instead of passing
            // the error on.
            SetHeadsetConnectionStatus(HeadsetConnectionState.Unknown, "Headset: unknown");
        }
        finally
        {
            _adbDiscoveryLock.Release();
        }
    }

    private void SetHeadsetConnectionStatus(HeadsetConnectionState state, string text)
    {
        var connected = state == HeadsetConnectionState.Connected;
        // Only a change into Connected starts the cue and the sound, so repeated connected polls
        // do not replay them.
        var becameConnected = connected && _headsetConnectionState != HeadsetConnectionState.Connected;
        _headsetConnectionState = state;
        HeadsetConnectionText.Text = text;

        if (becameConnected)
        {
            StartHeadsetConnectionCue();
            PlayHeadsetConnectionSound();
        }
        else if (!connected && _headsetConnectionCueTimer?.IsEnabled == true)
        {
            _headsetConnectionCueTimer.Stop();
            ApplyHeadsetConnectionAppearance(state);
        }
        else if (_headsetConnectionCueTimer?.IsEnabled != true)
        {
            ApplyHeadsetConnectionAppearance(state);
        }
    }

    private void StartHeadsetConnectionCue()
    {
        _headsetConnectionCueStartedAt = DateTimeOffset.UtcNow;
        // The timer is created once and reused. The handler is removed before it is added, so
        // repeated starts never attach it twice.
        _headsetConnectionCueTimer ??= new DispatcherTimer { Interval = HeadsetConnectionCueInterval };
        _headsetConnectionCueTimer.Tick -= HeadsetConnectionCueTick;
        _headsetConnectionCueTimer.Tick += HeadsetConnectionCueTick;
        _headsetConnectionCueTimer.Start();
        // The first frame is drawn at once instead of waiting 80 ms for the first tick.
        UpdateHeadsetConnectionCue();
    }

    private void HeadsetConnectionCueTick(object? sender, EventArgs e)
    {
        UpdateHeadsetConnectionCue();
    }

    private void UpdateHeadsetConnectionCue()
    {
        var elapsed = DateTimeOffset.UtcNow - _headsetConnectionCueStartedAt;
        // The cue ends after its duration or as soon as the state is no longer Connected, and the
        // plain appearance for the current state is applied.
        if (elapsed >= HeadsetConnectionCueDuration
            || _headsetConnectionState != HeadsetConnectionState.Connected)
        {
            _headsetConnectionCueTimer?.Stop();
            ApplyHeadsetConnectionAppearance(_headsetConnectionState);
            return;
        }

        var progress = Math.Clamp(elapsed.TotalMilliseconds / HeadsetConnectionCueDuration.TotalMilliseconds, 0, 1);
        // sin² repeats every π, so multiplying progress by 7π gives seven pulses over the cue. The
        // linear fade then shrinks them to zero. At progress 0 the pulse is 0.30 × 1 = 0.30; at a
        // peak halfway through it is 1.0 × 0.5 = 0.5.
        var wave = Math.Pow(Math.Sin(progress * Math.PI * 7), 2);
        var fade = 1 - progress;
        var pulse = Math.Clamp((0.30 + wave * 0.70) * fade, 0, 1);

        HeadsetStatusPill.Background = MixBrush("#10161A", "#14513A", pulse);
        HeadsetStatusPill.BorderBrush = MixBrush("#303940", "#29F2A0", pulse);
        HeadsetConnectionText.Foreground = MixBrush("#00F08A", "#E2FFF1", pulse * 0.85);
    }

    private void ApplyHeadsetConnectionAppearance(HeadsetConnectionState state)
    {
        // Fixed pill colours; only the text colour depends on the state, and Disconnected and
        // Checking share the default.
        HeadsetStatusPill.Background = Brush.Parse("#10161A");
        HeadsetStatusPill.BorderBrush = Brush.Parse("#303940");
        HeadsetConnectionText.Foreground = Brush.Parse(state switch
        {
            HeadsetConnectionState.Connected => "#00F08A",
            HeadsetConnectionState.Unknown => "#F4C95D",
            _ => "#AEB6BE"
        });
    }

    /// <summary>
    /// Interpolates each ARGB channel separately, with the amount clamped to 0..1, so 0 returns the
    /// first colour and 1 the second.
    /// </summary>
    private static IBrush MixBrush(string from, string to, double amount)
    {
        var first = Color.Parse(from);
        var second = Color.Parse(to);
        amount = Math.Clamp(amount, 0, 1);
        return new SolidColorBrush(Color.FromArgb(
            MixByte(first.A, second.A, amount),
            MixByte(first.R, second.R, amount),
            MixByte(first.G, second.G, amount),
            MixByte(first.B, second.B, amount)));
    }

    /// <summary>
    /// Linear blend, rounded with Math.Round's default to-even rule: 16 to 81 at 0.5 gives 48.5,
    /// which rounds to 48.
    /// </summary>
    private static byte MixByte(byte first, byte second, double amount) =>
        (byte)Math.Clamp(Math.Round(first + (second - first) * amount), 0, 255);

    private static void PlayHeadsetConnectionSound()
    {
        // Sound is attempted only on Windows; other systems get the visual cue alone.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The WAV bytes are generated once and cached. Playback runs on a thread-pool task so
            // the UI thread does not wait for it.
            s_headsetConnectionSoundBytes ??= CreateHeadsetConnectionSound();
            Task.Run(() =>
                PlaySound(s_headsetConnectionSoundBytes, nint.Zero, SoundMemory | SoundNoDefault));
        }
        catch
        {
            // The tone is optional feedback; the connection status remains authoritative.
        }
    }

    private static byte[] CreateHeadsetConnectionSound()
    {
        // A short single-voice rising chime, written as 16-bit mono PCM WAV data.
        const int sampleRate = 44_100;
        const double durationSeconds = 0.34;
        var frames = (int)Math.Round(sampleRate * durationSeconds);
        var dataSize = frames * sizeof(short);
        using var stream = new MemoryStream(44 + dataSize);
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);

        // Standard RIFF/WAVE header: RIFF size 36 + data size, a 16-byte fmt chunk, format 1
        // (PCM), one channel, the sample rate, byte rate rate × 2, block align 2, 16 bits per
        // sample, then the data chunk size.
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        double phase = 0;
        for (var frame = 0; frame < frames; frame++)
        {
            var time = frame / (double)sampleRate;
            var progress = time / durationSeconds;

            // The pitch stays at 622.25 for the first 18% of the clip, glides up by 208.36 between
            // 18% and 82%, then holds.
            var glide = SmoothStep(0.18, 0.82, progress);
            var pitch = 622.25 + 208.36 * glide;

            // A 45 ms fade-in and a 120 ms fade-out remove clicks at both ends of the clip.
            var fadeIn = SmoothStep(0, 0.045, time);
            var fadeOut = 1 - SmoothStep(durationSeconds - 0.12, durationSeconds, time);
            var envelope = fadeIn * fadeOut;

            // The phase is accumulated rather than computed as pitch × time, so the changing pitch
            // does not cause jumps in the waveform.
            phase += 2 * Math.PI * pitch / sampleRate;
            var sample = Math.Sin(phase) * envelope * 0.075;

            // Samples are scaled to 7.5% of full range, then clamped to the 16-bit limits before
            // writing.
            writer.Write((short)Math.Clamp(sample * short.MaxValue, short.MinValue, short.MaxValue));
        }

        return stream.ToArray();
    }

    private static double SmoothStep(double edge0, double edge1, double value)
    {
        // Returns 0 below edge0 and 1 above edge1, following 3f² − 2f³ in between; the midpoint
        // gives 0.5.
        var fraction = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        return fraction * fraction * (3 - 2 * fraction);
    }

    private string GetInstallingEyebrow()
    {
        // Unlisted stages fall back to "Updating headset", and "Finishing" and "Done" share one
        // label. The same fallback and pairing apply to the title and body below.
        return GetHeaderInstallStage() switch
        {
            "Installing app" => "Installing app",
            "Verifying app" => "Verifying app",
            "Preparing" => "Setting up transfer",
            "Copying content" => "Transferring content",
            "Reconnecting headset" => "Reconnecting headset",
            "Applying content" => "Applying content",
            "Cleaning headset" => "Removing selected content",
            "Removing app" => "Removing app",
            "Allowing shared storage" => "Allowing shared storage",
            "Finishing" or "Done" => "Finishing update",
            _ => "Updating headset"
        };
    }

    private string GetInstallingTitle()
    {
        return GetHeaderInstallStage() switch
        {
            "Installing app" => "Installing app",
            "Verifying app" => "Verifying installed app",
            "Preparing" => "Preparing transfer",
            "Copying content" => "Copying content",
            "Reconnecting headset" => "Reconnecting headset",
            "Applying content" => "Applying content",
            "Cleaning headset" => "Removing extra content",
            "Removing app" => "Removing app",
            "Allowing shared storage" => "Allowing shared analytics storage",
            "Finishing" or "Done" => "Finishing update",
            _ => "Updating headset"
        };
    }

    private string GetInstallingBody()
    {
        return GetHeaderInstallStage() switch
        {
            "Installing app" => "Keep the headset connected and awake while the app is installed.",
            "Verifying app" => "Checking that Android installed the exact selected APK.",
            "Preparing" => "Creating the temporary staging area on the headset.",
            "Copying content" => "Keep the headset connected. The selected files are being copied to the headset.",
            "Reconnecting headset" => "The USB connection dropped. Keep the headset connected and awake while the app waits to retry the current file.",
            "Applying content" => "Moving copied files into their final location on the headset.",
            "Cleaning headset" => "Removing only the extra content you selected for removal.",
            "Removing app" => "Removing the app and its files because it was not selected for this headset.",
            "Allowing shared storage" => "Asking Android to allow shared analytics storage for this app.",
            "Finishing" or "Done" => "Writing the release marker so the headset can be recognised as ready.",
            _ => "Keep the headset connected while the update runs."
        };
    }

    /// <summary>
    /// Before the first report arrives, the stage is inferred from whether the APK is being
    /// installed.
    /// </summary>
    private string GetInstallStage() => _installProgress?.Stage ?? (_installApk ? "Installing app" : "Preparing");

    private string GetHeaderInstallStage()
    {
        // Copy verification is shown in the header as part of the copy phase.
        return GetInstallStage() switch
        {
            "Verifying copy" => "Copying content",
            var stage => stage
        };
    }

    private string GetTitle() => _state switch
    {
        WorkflowState.LoadingLibrary => "Loading app library",
        WorkflowState.ChooseFolder => "Choose where to keep app files",
        WorkflowState.Browse => _library?.Releases.Count > 0 ? "Choose what this headset needs" : _offlineMode ? "Offline - no saved releases" : "No app builds are ready",
        WorkflowState.CheckingCache => "Checking local files",
        WorkflowState.CacheNeedsDownload => "Some local files need updating",
        WorkflowState.Downloading => "Downloading and checking files",
        WorkflowState.Checking => "Preparing this headset update",
        WorkflowState.LocalIssue => "Some files need attention",
        WorkflowState.ConnectHeadset => "Connect a headset",
        WorkflowState.HeadsetIssue => _lastError is null
            ? "The headset needs attention"
            : _failedDuringState == WorkflowState.Installing
                ? "The install did not finish"
                : "The headset check needs attention",
        WorkflowState.ReadyToMark => GetCleanupCandidates().Length > 0 ? "This headset has extra content" : "This headset already has the files",
        WorkflowState.ReviewHeadset => "Review this headset",
        WorkflowState.AnalyticsSetup => "Analytics setup",
        WorkflowState.ReadyToInstall => "Ready to update this headset",
        WorkflowState.Installing => GetInstallingTitle(),
        WorkflowState.Done => "Headset ready",
        _ => "Getting things ready"
    };

    private string GetBody() => _state switch
    {
        WorkflowState.LoadingLibrary => "",
        WorkflowState.ChooseFolder => "Pick one folder for downloaded apps. Each build keeps its own files inside it.",
        WorkflowState.Browse => !IsAppSelected()
            ? _library?.Releases.Count > 0 ? "" : _offlineMode ? "Choose a download folder that contains a saved release catalogue, or reconnect to Learning Hub." : "Return to Learning Hub and verify a build before it can be deployed."
            : "",
        WorkflowState.CheckingCache => "Checking the saved copy before deciding whether anything needs downloading.",
        WorkflowState.CacheNeedsDownload => GetCacheIssueBody(),
        WorkflowState.Downloading => "Files are saved locally and checked against Learning Hub before the headset is checked.",
        WorkflowState.Checking => "Confirming the selected apps and modules are complete locally, then checking which files are already on the headset. This creates the update plan.",
        WorkflowState.LocalIssue => "The selected folder does not match the expected release. Choose the correct folder or fix the missing files.",
        WorkflowState.ConnectHeadset => "Plug in the headset with USB. If prompted inside the headset, allow USB debugging.",
        WorkflowState.HeadsetIssue => _lastError is null
            ? "The headset is connected, but one of the readiness checks failed. The details explain what needs fixing."
            : _failedDuringState == WorkflowState.Installing
                ? "The update could not recover from the last error. The details explain what needs fixing before trying again."
                : "The automatic readiness check found something that needs attention. Follow the details, then check again.",
        WorkflowState.ReadyToMark => GetCleanupCandidates().Length > 0 ? "The headset has apps or content that were not selected. Choose anything you want removed." : "No large copy is needed. All content files are already present, so the app only needs to mark this release as installed.",
        WorkflowState.ReviewHeadset => GetCleanupCandidates().Length > 0 ? "Choose whether any apps or modules not selected for this headset should be removed." : "Everything on the headset has been checked. Continue when you are happy with the update plan.",
        WorkflowState.AnalyticsSetup => "Select a tenant and enter a headset ID before updating the headset. Event ID is optional.",
        WorkflowState.ReadyToInstall => "Everything is ready. Start the update when you are happy with the summary below.",
        WorkflowState.Installing => GetInstallingBody(),
        WorkflowState.Done => "The headset is ready. Start Over keeps these app and module selections so you can prepare another headset when one is connected.",
        _ => "The app is checking what needs to happen next."
    };

    private string GetCacheIssueBody()
    {
        // Expects _cacheChecks to be filled before the CacheNeedsDownload state is shown. Counts
        // of 2 missing and 1 different produce "2 missing and 1 different files".
        var missing = _cacheChecks!.Count(item => item.Status == CacheFileStatus.Missing);
        var mismatched = _cacheChecks!.Count(item => item.Status == CacheFileStatus.Different);
        var parts = new List<string>();
        if (missing > 0) parts.Add($"{missing:N0} missing");
        if (mismatched > 0) parts.Add($"{mismatched:N0} different");
        // Module names are found by searching the modules of the selected releases. Files with no
        // module id, and ids with no matching display name, are left out of the list.
        var affectedModules = _cacheChecks!
            .Where(item => item.Status is CacheFileStatus.Missing or CacheFileStatus.Different)
            .Select(item => item.File.ModuleId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => GetSelectedReleases()
                .SelectMany(release => release.Modules)
                .FirstOrDefault(module => module.Id == id)?.DisplayName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        var affectedText = affectedModules.Length == 0 ? "" : " Missing or changed modules: " + string.Join(", ", affectedModules) + ".";

        if (_offlineMode)
        {
            // Offline, the wording depends on whether every selected file exists at its expected
            // size; only a fingerprint mismatch on correctly sized files is offered as a risk that
            // can be accepted.
            if (!SelectedOfflineFilesHaveExpectedSizes())
            {
                return $"Learning Hub is unavailable and {string.Join(" and ", parts)} required file{(missing + mismatched == 1 ? " is" : "s are")} missing or incomplete.{affectedText} Missing or wrong-size files cannot be installed offline; deselect the affected modules, choose another saved folder, or reconnect.";
            }

            return $"Learning Hub is unavailable. The selected saved files exist at their expected sizes, but {string.Join(" and ", parts)} file{(missing + mismatched == 1 ? "" : "s")} did not pass the saved fingerprint check.{affectedText} You can acknowledge the risk and continue, or reconnect to repair them.";
        }

        return $"Learning Hub found {string.Join(" and ", parts)} file{(missing + mismatched == 1 ? "" : "s")}.{affectedText} The correct files will be downloaded before continuing.";
    }

    private string GetOfflineModeMessage()
    {
        // A null _library gives a false count comparison, so in that case only a missing save time
        // leads to the no-catalogue message.
        if (_offlineLibrarySavedAt is null || _library?.Releases.Count == 0)
        {
            return "Offline mode - Learning Hub is unavailable and no saved release catalogue is available in this folder.";
        }

        // The save time is stored in UTC and shown in local time in the short "g" format.
        var savedAt = _offlineLibrarySavedAt is null ? "" : $" saved {_offlineLibrarySavedAt.Value.ToLocalTime():g}";
        return "Offline mode - using release information" + savedAt + ". Learning Hub cannot confirm that these builds are still published or current.";
    }

    private string GetEnvironmentHealthMessage()
    {
        var warnings = new List<string>();
        if (!string.IsNullOrWhiteSpace(_adbEnvironmentError))
        {
            warnings.Add("ADB is not ready: " + _adbEnvironmentError);
        }

        if (_adbEnvironment is { ClientVersion: null })
        {
            warnings.Add("The installed ADB version could not be identified.");
        }

        // With no warnings the result is an empty string; otherwise the warnings are joined with
        // single spaces.
        return string.Join(" ", warnings);
    }

    private string GetAdbUpdateMessage() =>
        !string.IsNullOrWhiteSpace(_adbUpdateStatus) ? _adbUpdateStatus! :
        IsAdbUpdateAvailable() && _adbEnvironment?.ClientVersion is { } current && _latestStablePlatformToolsVersion is { } latest
            ? $"ADB update available  ·  {current} → {latest}"
            : "";

    private bool IsAdbUpdateAvailable() =>
        _adbEnvironment?.ClientVersion is { } current && _latestStablePlatformToolsVersion is { } latest && current.CompareTo(latest) < 0;

    private static string GetAdbOwner(string serverPath)
    {
        // "Unity" is checked first, so a path containing both it and an Android SDK folder is
        // credited to Unity.
        if (serverPath.Contains("Unity", StringComparison.OrdinalIgnoreCase))
        {
            return "Unity's Android SDK";
        }

        // Both separator styles are checked, case-insensitively, so SDK paths are recognised on
        // Windows and on Unix-style systems.
        if (serverPath.Contains("Android\\Sdk", StringComparison.OrdinalIgnoreCase)
            || serverPath.Contains("Android/SDK", StringComparison.OrdinalIgnoreCase))
        {
            return "another Android SDK";
        }

        return "a different Android tool";
    }

    private static bool AreSameExecutable(string first, string second)
    {
        try
        {
            // GetFullPath resolves relative parts and ".." segments before comparing; case is
            // ignored only on Windows.
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch
        {
            // If either path cannot be resolved, the raw strings are compared with the same case
            // rule.
            return string.Equals(
                first,
                second,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }

    private bool SelectedOfflineFilesHaveExpectedSizes()
    {
        // Returns false at the first invalid path, missing file or size mismatch. It returns true
        // only after at least one file has been checked, so an empty selection counts as not
        // ready.
        var sawFile = false;
        foreach (var release in GetSelectedReleases())
        {
            var root = GetReleaseCacheRoot(release);
            foreach (var required in GetSelectedRemoteFiles(release))
            {
                var canonical = ManifestPath.Canonicalize(required.RelativePath);
                if (!canonical.IsValid)
                {
                    return false;
                }

                // The canonical path uses '/' and is converted to the platform separator beneath
                // that release's own folder.
                var file = new FileInfo(Path.Combine(root, canonical.CanonicalPath.Replace('/', Path.DirectorySeparatorChar)));
                if (!file.Exists || file.Length != required.SizeBytes)
                {
                    return false;
                }

                sawFile = true;
            }
        }

        return sawFile;
    }

}
