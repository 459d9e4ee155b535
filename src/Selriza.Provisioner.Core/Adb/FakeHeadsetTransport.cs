/*
 * Mimics a headset on the local file system by mapping the manifest's Android content root to a
 * folder under a host directory. Listing walks that folder and records file sizes by canonical
 * relative path, skipping the staging folder and the release marker. The manifest overload also
 * adds a content fingerprint for each expected file whose size already matches. Installing copies
 * pushed and replaced files into a staging folder named by the manifest hash and checks each size.
 * It then moves them into place, deletes unexpected files, writes the release marker and removes
 * the staging folder, reporting progress throughout.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Core.Adb;

public sealed class FakeHeadsetTransport : IHeadsetTransport
{
    /// <summary>
    /// Host directory that stands for the device's file system root; every Android path is resolved
    /// beneath it.
    /// </summary>
    private readonly string _headsetRoot;

    public FakeHeadsetTransport(string headsetRoot)
    {
        _headsetRoot = headsetRoot;
    }

    public Task<string> GetDeviceNameAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult("Fake headset at " + _headsetRoot);
    }

    public Task<HeadsetFileInventory> ListFilesAsync(
        string androidContentRoot,
        CancellationToken cancellationToken = default)
    {
        var root = ResolveAndroidPath(androidContentRoot);
        // A missing content root gives an empty inventory instead of an exception, so a headset
        // with nothing installed simply lists no files.
        if (!Directory.Exists(root))
        {
            return Task.FromResult(HeadsetFileInventory.Empty);
        }

        // Files under a ".provisioner-staging" folder and any ".selriza-release.json" are left
        // out, so staged copies and the marker never count as content. ToDictionary throws if two
        // paths canonicalize to the same key.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}.provisioner-staging{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            .Where(path => !Path.GetFileName(path).Equals(".selriza-release.json", StringComparison.Ordinal))
            .ToDictionary(
                path => ManifestPath.Canonicalize(Path.GetRelativePath(root, path)).CanonicalPath,
                path => new FileInfo(path).Length,
                StringComparer.Ordinal);
        return Task.FromResult(new HeadsetFileInventory(files));
    }

    public async Task<HeadsetFileInventory> ListFilesAsync(
        ReleaseManifest manifest,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var inventory = await ListFilesAsync(manifest.AndroidContentRoot, cancellationToken);
        var root = ResolveAndroidPath(manifest.AndroidContentRoot);
        var checks = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only entries targeting android_content are checked, which matches the root that was
        // listed.
        var expectedFiles = manifest.Files
            .Where(file => file.Target == "android_content")
            .ToArray();
        var inspected = 0;
        foreach (var file in expectedFiles)
        {
            // A missing file or a size mismatch gets no content check but still advances progress.
            // With 3 expected files and one missing, progress still runs 1/3, 2/3, 3/3.
            if (!inventory.Files.TryGetValue(file.RelativePath, out var actualSize) || actualSize != file.SizeBytes)
            {
                ReportInspection(progress, "Checked headset file", file.RelativePath, ++inspected, expectedFiles.Length);
                continue;
            }

            var path = Path.Combine(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // Uses ComputeSha256Async when the manifest has no quick fingerprint, and
            // QuickFingerprint.ComputeAsync otherwise. The verification path is passed when set,
            // otherwise the relative path.
            checks[file.RelativePath] = string.IsNullOrWhiteSpace(file.QuickFingerprint)
                ? await QuickFingerprint.ComputeSha256Async(path, cancellationToken)
                : await QuickFingerprint.ComputeAsync(path, file.VerificationPath ?? file.RelativePath, cancellationToken);
            ReportInspection(progress, "Checked headset file", file.RelativePath, ++inspected, expectedFiles.Length);
        }

        // Returns a copy of the size inventory with the fingerprint map attached.
        return inventory with { ContentChecks = checks };
    }

    public async Task InstallAsync(
        ReleaseManifest manifest,
        string sourceRoot,
        InstallPlan plan,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var androidRoot = ResolveAndroidPath(manifest.AndroidContentRoot);
        // The staging folder is named by the manifest hash, so a retry of the same manifest reuses
        // it; overwrite: true replaces any earlier partial copy.
        var stagingRoot = Path.Combine(androidRoot, ".provisioner-staging", manifest.ManifestHash);
        Directory.CreateDirectory(stagingRoot);
        var downloads = plan.Actions
            .Where(action => action.Kind is InstallActionKind.PushFile or InstallActionKind.ReplaceFile)
            .ToArray();
        var removals = plan.Actions
            .Where(action => action.Kind == InstallActionKind.RemoveUnexpectedFile)
            .ToArray();
        var totalBytes = downloads.Sum(action => action.SizeBytes);
        long copiedBytes = 0;
        int completedItems = 0;
        // The extra two items are the apply step and the final marker step. With 3 downloads and 1
        // removal the total is 6: completed reaches 5 before the marker, and Done reports 6/6.
        var totalItems = downloads.Length + removals.Length + 2;
        Report(progress, "Preparing", "Preparing fake headset storage", null, completedItems, totalItems, copiedBytes, totalBytes);

        foreach (var action in downloads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, "Copying content", "Copying " + action.RelativePath, action.RelativePath, completedItems, totalItems, copiedBytes, totalBytes);

            // Single throws unless exactly one android_content entry matches the action's path.
            var releaseFile = manifest.Files.Single(item =>
                item.RelativePath == action.RelativePath &&
                item.Target == "android_content");
            var source = Path.Combine(sourceRoot, releaseFile.SourceRelativePath.Replace('/', Path.DirectorySeparatorChar));
            var staged = Path.Combine(stagingRoot, action.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            File.Copy(source, staged, overwrite: true);

            var stagedSize = new FileInfo(staged).Length;
            // A size mismatch stops the install before anything is moved, so destination files
            // stay as they were.
            if (stagedSize != action.SizeBytes)
            {
                throw new IOException($"Staged file size mismatch for {action.RelativePath}. Expected {action.SizeBytes}, got {stagedSize}.");
            }

            copiedBytes += action.SizeBytes;
            completedItems++;
            Report(progress, "Copying content", "Copied " + action.RelativePath, action.RelativePath, completedItems, totalItems, copiedBytes, totalBytes);
        }

        // Moves start only after every file is staged and size-checked. A failure during copying
        // leaves the live content untouched.
        foreach (var action in downloads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var staged = Path.Combine(stagingRoot, action.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            var destination = Path.Combine(androidRoot, action.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(staged, destination, overwrite: true);
        }

        completedItems++;
        Report(progress, "Applying content", "Content files are in place", null, completedItems, totalItems, copiedBytes, totalBytes);
        foreach (var action in removals)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report(progress, "Cleaning headset", "Removing " + action.RelativePath, action.RelativePath, completedItems, totalItems, copiedBytes, totalBytes);
            var target = Path.Combine(androidRoot, action.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A file that is already gone is skipped without error, but it still counts as done.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            completedItems++;
        }

        Report(progress, "Finishing", "Writing release marker", null, completedItems, totalItems, copiedBytes, totalBytes);
        // The marker is written only after content is in place and removals have run, so its
        // presence follows a full pass through the steps above.
        var marker = new ReleaseMarker(
            SchemaVersion: 1,
            AppKey: manifest.AppKey,
            PackageId: manifest.PackageId,
            Version: manifest.Version,
            ManifestHash: manifest.ManifestHash,
            InstalledAtUtc: DateTimeOffset.UtcNow,
            ProvisionerVersion: "0.1.0-local");
        await File.WriteAllTextAsync(
            Path.Combine(androidRoot, ".selriza-release.json"),
            JsonSerializer.Serialize(marker, ManifestSerializer.Options),
            cancellationToken);
        // The staging folder is deleted only on success; an exception earlier leaves it in place
        // for the next run to reuse.
        if (Directory.Exists(stagingRoot))
        {
            Directory.Delete(stagingRoot, recursive: true);
        }

        // Forces both counters to their totals so listeners see exactly 100 percent.
        Report(progress, "Done", "Fake headset update complete", null, totalItems, totalItems, totalBytes, totalBytes);
    }

    private string ResolveAndroidPath(string androidContentRoot)
    {
        // Leading separators are trimmed because Path.Combine would drop _headsetRoot if given a
        // rooted second path. For example, "/sdcard/x" becomes "sdcard/x" with platform
        // separators.
        var relative = androidContentRoot.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(_headsetRoot, relative);
    }

    private static void Report(
        IProgress<InstallProgress>? progress,
        string stage,
        string message,
        string? relativePath,
        int completedItems,
        int totalItems,
        long completedBytes,
        long totalBytes)
    {
        progress?.Report(new InstallProgress(stage, message, relativePath, completedItems, totalItems, completedBytes, totalBytes));
    }

    private static void ReportInspection(
        IProgress<InstallProgress>? progress,
        string message,
        string relativePath,
        int completed,
        int total)
    {
        // The file counts are also passed in the byte fields, so byte-based progress tracks files
        // checked during inspection.
        progress?.Report(new InstallProgress("Checking headset files", message, relativePath, completed, total, completed, total));
    }
}
