/*
 * The outcome of checking a release's files in local storage: one result per manifest file, and
 * the counts that the window shows.
 */
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Verification;

public sealed record FileVerificationResult(string RelativePath, VerificationStatus Status, string Message);

public sealed record VerificationSummary(IReadOnlyList<FileVerificationResult> Files)
{
    public int TotalFiles => Files.Count;
    public int Missing => Files.Count(file => file.Status == VerificationStatus.Missing);
    public int Failed => Files.Count(file => file.Status is VerificationStatus.WrongSize or VerificationStatus.HashMismatch);

    /// <summary>Files whose size matched but that had no fingerprint to compare.</summary>
    public int Warnings => Files.Count(file => file.Status == VerificationStatus.Untrusted);
}

public static class LocalReleaseVerifier
{
    /// <summary>
    /// Checks each manifest file under sourceRoot by its SourceRelativePath: present, of the
    /// published size, and matching its SHA-256 or, failing that, its quick fingerprint.
    /// </summary>
    public static async Task<VerificationSummary> VerifyAsync(
        ReleaseManifest manifest,
        string sourceRoot,
        CancellationToken cancellationToken = default)
    {
        var results = new List<FileVerificationResult>();
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(sourceRoot, file.SourceRelativePath.Replace('/', Path.DirectorySeparatorChar));
            results.Add(await VerifyFileAsync(file, path, cancellationToken));
        }

        return new VerificationSummary(results);
    }

    private static async Task<FileVerificationResult> VerifyFileAsync(
        ReleaseFile file,
        string path,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new(file.RelativePath, VerificationStatus.Missing, "File is missing.");
        }

        if (new FileInfo(path).Length != file.SizeBytes)
        {
            return new(file.RelativePath, VerificationStatus.WrongSize, "File size differs.");
        }

        string expected;
        string actual;
        if (!string.IsNullOrWhiteSpace(file.Sha256))
        {
            expected = file.Sha256;
            actual = await QuickFingerprint.ComputeSha256Async(path, cancellationToken);
        }
        else if (!string.IsNullOrWhiteSpace(file.QuickFingerprint))
        {
            expected = file.QuickFingerprint;
            actual = await QuickFingerprint.ComputeAsync(path, file.VerificationPath ?? file.RelativePath, cancellationToken);
        }
        else
        {
            return new(file.RelativePath, VerificationStatus.Untrusted, "Size matches; no fingerprint to compare.");
        }

        return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)
            ? new(file.RelativePath, VerificationStatus.UpToDate, "File matches.")
            : new(file.RelativePath, VerificationStatus.HashMismatch, "File content differs.");
    }
}
