/*
 * Downloads a Platform Tools zip, checks its size and checksum while streaming it to disk,
 * extracts it into a scratch directory under the install root, and moves the extracted tree into a
 * directory named after the package version. InstallLatestAsync asks the release client for the
 * package and passes it to InstallAsync, which returns early when that version's adb already
 * exists. The installer and the release client share one HttpClient. Scratch work happens in a
 * uniquely named ".install-" directory that is deleted whether the install succeeds, fails or is
 * cancelled.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Selriza.Provisioner.Core.Adb;

/// <summary>
/// Installs the latest stable Google Android SDK Platform Tools archive beneath a given install root.
/// </summary>
public sealed class PlatformToolsInstaller
{
    private readonly HttpClient _httpClient;
    private readonly PlatformToolsReleaseClient _releaseClient;

    public PlatformToolsInstaller(HttpClient? httpClient = null)
    {
        // When no client is supplied, a new one with a ten-minute timeout is created, and that
        // same instance is handed to the release client.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _releaseClient = new PlatformToolsReleaseClient(_httpClient);
    }

    /// <summary>Fetches Google's latest stable package and atomically installs it beneath <paramref name="installRoot"/>.</summary>
    public async Task<PlatformToolsInstallation> InstallLatestAsync(
        string installRoot,
        PlatformToolsHost host,
        IProgress<PlatformToolsInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new PlatformToolsInstallProgress("Checking Google's latest stable ADB package...", 0, 0));
        var package = await _releaseClient.GetLatestStablePackageAsync(host, cancellationToken);
        return await InstallAsync(package, installRoot, host, progress, cancellationToken);
    }

    internal async Task<PlatformToolsInstallation> InstallAsync(
        PlatformToolsPackage package,
        string installRoot,
        PlatformToolsHost host,
        IProgress<PlatformToolsInstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Normalizing to a full path keeps the version directory and the scratch directory under
        // the same root, which the later Directory.Move relies on.
        installRoot = Path.GetFullPath(installRoot);
        Directory.CreateDirectory(installRoot);

        var versionDirectory = Path.Combine(installRoot, package.Version.ToString());
        var adbPath = GetAdbPath(versionDirectory, host);
        // Cache check: for root /opt/tools and a version whose string is 35.0.2, this looks for
        // /opt/tools/35.0.2/platform-tools/adb, and if it exists nothing is downloaded.
        if (File.Exists(adbPath))
        {
            progress?.Report(new PlatformToolsInstallProgress($"Using the downloaded ADB {package.Version} package...", 0, 0));
            return new PlatformToolsInstallation(package.Version, versionDirectory, adbPath);
        }

        // The "N" format gives 32 hex digits without hyphens, so concurrent installs get separate
        // scratch directories.
        var operationDirectory = Path.Combine(installRoot, $".install-{Guid.NewGuid():N}");
        var archivePath = Path.Combine(operationDirectory, "platform-tools.zip");
        var extractedDirectory = Path.Combine(operationDirectory, "extracted");
        Directory.CreateDirectory(operationDirectory);

        try
        {
            await DownloadAndVerifyAsync(package, archivePath, progress, cancellationToken);

            progress?.Report(new PlatformToolsInstallProgress("Installing ADB...", 0, 0));
            // The archive must hold a top-level platform-tools folder, because GetAdbPath looks
            // for adb inside it.
            ZipFile.ExtractToDirectory(archivePath, extractedDirectory);
            var extractedAdb = GetAdbPath(extractedDirectory, host);
            if (!File.Exists(extractedAdb))
                throw new InvalidDataException("The verified Platform Tools package did not contain the expected ADB executable.");

            // Sets mode rwxr-xr-x so adb is executable, whatever permissions the archive recorded.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(
                    extractedAdb,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }

            // A version directory can exist here only without adb, because of the earlier check;
            // it is replaced, since Directory.Move throws if the destination exists.
            if (Directory.Exists(versionDirectory))
                Directory.Delete(versionDirectory, recursive: true);
            Directory.Move(extractedDirectory, versionDirectory);

            adbPath = GetAdbPath(versionDirectory, host);
            progress?.Report(new PlatformToolsInstallProgress($"ADB {package.Version} package verified and prepared.", 0, 0));
            return new PlatformToolsInstallation(package.Version, versionDirectory, adbPath);
        }
        finally
        {
            // After a successful move only the downloaded archive is left here, and it is removed
            // too.
            if (Directory.Exists(operationDirectory))
                Directory.Delete(operationDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Any host that is neither Windows nor macOS is treated as Linux.
    /// </summary>
    public static PlatformToolsHost GetCurrentHost()
    {
        if (OperatingSystem.IsWindows())
            return PlatformToolsHost.Windows;
        if (OperatingSystem.IsMacOS())
            return PlatformToolsHost.MacOs;
        return PlatformToolsHost.Linux;
    }

    private async Task DownloadAndVerifyAsync(
        PlatformToolsPackage package,
        string archivePath,
        IProgress<PlatformToolsInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            package.DownloadUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if the file exists, which cannot happen in the fresh scratch directory.
        await using var output = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        // An unsupported checksum type throws here, before any body bytes are read.
        using var hash = IncrementalHash.CreateHash(GetHashAlgorithm(package.ChecksumType));
        var buffer = new byte[81920];
        long received = 0;

        // The pattern captures the byte count and ends the loop when a read returns zero at end of
        // stream.
        while (await input.ReadAsync(buffer, cancellationToken) is var read and > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Hashing the same bytes that were written avoids reading the file back.
            hash.AppendData(buffer, 0, read);
            received += read;
            progress?.Report(new PlatformToolsInstallProgress("Downloading ADB update...", received, package.SizeBytes));
        }

        progress?.Report(new PlatformToolsInstallProgress("Verifying Google's ADB package...", 0, 0));
        // A SizeBytes of zero or less skips the length check, leaving only the checksum
        // comparison.
        if (package.SizeBytes > 0 && received != package.SizeBytes)
            throw new InvalidDataException($"The Platform Tools download was incomplete: expected {package.SizeBytes:N0} bytes, received {received:N0}.");

        // ToHexString produces uppercase hex, and the case-insensitive comparison lets lowercase
        // repository checksums match.
        var actualChecksum = Convert.ToHexString(hash.GetHashAndReset());
        if (!string.Equals(actualChecksum, package.Checksum, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The Platform Tools download did not match Google's repository checksum.");
    }

    /// <summary>
    /// The type is lowercased first, so "SHA256" and "sha256" both select SHA-256.
    /// </summary>
    private static HashAlgorithmName GetHashAlgorithm(string checksumType) => checksumType.ToLowerInvariant() switch
    {
        "sha1" => HashAlgorithmName.SHA1,
        "sha256" => HashAlgorithmName.SHA256,
        _ => throw new InvalidDataException($"Unsupported Platform Tools checksum type '{checksumType}'."),
    };

    /// <summary>
    /// For example, root C:\x on Windows gives C:\x\platform-tools\adb.exe, and on other hosts the
    /// file is plain adb.
    /// </summary>
    private static string GetAdbPath(string root, PlatformToolsHost host) => Path.Combine(
        root,
        "platform-tools",
        host == PlatformToolsHost.Windows ? "adb.exe" : "adb");
}
