/*
 * Decides whether the app installed on an Android device, reached over adb, is byte-for-byte the
 * same as a local APK, and returns a status, a message and the installed version. VerifyAsync
 * checks that the local file exists, asks the package manager for the package's APK paths, reads
 * the version through dumpsys, and then compares a local SHA-256 with one computed on the device
 * by sha256sum. Every device command goes through one delegate, which the public constructor binds
 * to AdbCommandRunner.RunForDeviceAsync and the internal constructor takes directly.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Core.Adb;

public sealed class AdbInstalledApkVerifier
{
    /// <summary>
    /// The shape of one adb call aimed at a single device serial, so device answers can be supplied
    /// without a real device.
    /// </summary>
    internal delegate Task<AdbCommandResult> RunForDeviceAsync(
        string serial,
        string arguments,
        TimeSpan? timeout,
        CancellationToken cancellationToken);

    private readonly RunForDeviceAsync _runForDeviceAsync;

    public AdbInstalledApkVerifier(AdbCommandRunner adb)
        : this(adb.RunForDeviceAsync)
    {
    }

    internal AdbInstalledApkVerifier(RunForDeviceAsync runForDeviceAsync)
    {
        _runForDeviceAsync = runForDeviceAsync;
    }

    public async Task<InstalledApkVerification> VerifyAsync(
        string serial,
        string packageId,
        string localApkPath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(localApkPath))
        {
            return new InstalledApkVerification(
                InstalledApkVerificationStatus.NoSourceApk,
                "The release APK is not available in local storage.");
        }

        var package = await _runForDeviceAsync(
            serial,
            "shell pm path " + AdbCommandRunner.Quote(packageId),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        // pm path prints one "package:<path>" line per APK file, so "package:/data/app/x/base.apk"
        // yields "/data/app/x/base.apk" and any other lines are dropped.
        var installedPaths = package.StandardOutput
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            .Select(line => line["package:".Length..].Trim())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();
        // The version is read before the exit-code check so that even a NotInstalled result
        // carries whatever dumpsys reported, or nulls if dumpsys failed.
        var version = await GetVersionAsync(serial, packageId, cancellationToken);
        if (package.ExitCode != 0 || installedPaths.Length == 0)
        {
            return new InstalledApkVerification(
                InstalledApkVerificationStatus.NotInstalled,
                "The app is not installed on this headset.",
                version.VersionName,
                version.VersionCode);
        }

        // Several paths mean the app is split into parts, which one local file cannot equal, so
        // hashing is skipped.
        if (installedPaths.Length != 1)
        {
            return new InstalledApkVerification(
                InstalledApkVerificationStatus.Different,
                $"Android reports {installedPaths.Length} APK parts. This release has one APK, so it will be installed again.",
                version.VersionName,
                version.VersionCode);
        }

        try
        {
            var localHash = await ComputeLocalSha256Async(localApkPath, cancellationToken);
            // The path is single-quoted for the device shell and the whole command is
            // double-quoted so that quoting reaches the remote shell; three minutes allows for
            // hashing a large APK.
            var installedHash = await _runForDeviceAsync(
                serial,
                "shell \"sha256sum " + ShellQuote(installedPaths[0]) + "\"",
                TimeSpan.FromMinutes(3),
                cancellationToken);
            // sha256sum prints the digest before the path, so the first run of 64 hex digits is
            // taken as the digest.
            var match = Regex.Match(installedHash.StandardOutput, "[a-fA-F0-9]{64}");
            if (installedHash.ExitCode != 0 || !match.Success)
            {
                return new InstalledApkVerification(
                    InstalledApkVerificationStatus.Unavailable,
                    "Android could not verify the installed APK, so it will be installed again.",
                    version.VersionName,
                    version.VersionCode);
            }

            // The local hash is already lowercase, but the device output may not be, hence the
            // case-insensitive comparison.
            var identical = string.Equals(localHash, match.Value, StringComparison.OrdinalIgnoreCase);
            return new InstalledApkVerification(
                identical ? InstalledApkVerificationStatus.Match : InstalledApkVerificationStatus.Different,
                identical
                    ? "Installed APK exactly matches the downloaded release APK."
                    : "Installed APK differs from the downloaded release APK, so it will be installed again.",
                version.VersionName,
                version.VersionCode);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is left to propagate, while any other failure, such as reading the
            // local file or running the command, is reported as Unavailable.
            return new InstalledApkVerification(
                InstalledApkVerificationStatus.Unavailable,
                "Android could not verify the installed APK, so it will be installed again.",
                version.VersionName,
                version.VersionCode);
        }
    }

    private async Task<(string? VersionName, string? VersionCode)> GetVersionAsync(
        string serial,
        string packageId,
        CancellationToken cancellationToken)
    {
        var result = await _runForDeviceAsync(
            serial,
            "shell dumpsys package " + AdbCommandRunner.Quote(packageId),
            TimeSpan.FromSeconds(30),
            cancellationToken);
        if (result.ExitCode != 0)
        {
            return (null, null);
        }

        // Only the first match counts; a missing field leaves an empty group value, which becomes
        // null below.
        var name = Regex.Match(result.StandardOutput, @"versionName=([^\s]+)").Groups[1].Value;
        var code = Regex.Match(result.StandardOutput, @"versionCode=(\d+)").Groups[1].Value;
        return (name.Length == 0 ? null : name, code.Length == 0 ? null : code);
    }

    private static async Task<string> ComputeLocalSha256Async(string path, CancellationToken cancellationToken)
    {
        // A 1 MiB buffer with a sequential-scan hint suits a single pass over the file, and other
        // readers may open it at the same time.
        await using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(input, cancellationToken);
        // Yields 64 lowercase hex characters, the same form as sha256sum output.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string ShellQuote(string value)
    {
        // POSIX single-quoting: each ' becomes '\'' (close, escaped quote, reopen), so a'b turns
        // into 'a'\''b'.
        return "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }
}
