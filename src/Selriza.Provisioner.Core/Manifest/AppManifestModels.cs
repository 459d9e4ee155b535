/*
 * Records describe an app to provision, each release file and the outcome of a path check.
 * ReleaseFile carries size and SHA-256 for verifying copies, and PathValidationResult is built
 * through its two factories.
 */
namespace Selriza.Provisioner.Core.Manifest;

public sealed record AppDefinition(
    string AppKey,
    string DisplayName,
    string PackageId,
    string SourceRoot,
    string AndroidContentRoot,
    string Version = "local-dev",
    string Channel = "local",
    string? ContentSourcePrefix = null)
{
    /// <summary>
    /// The device content root and the content source prefix are both built from packageId, so
    /// changing it moves both.
    /// </summary>
    public static AppDefinition SurgicalVrDefault(string workspaceRoot)
    {
        var packageId = "com.evladex.surgicalvr";
        return new AppDefinition(
            AppKey: "surgical_vr",
            DisplayName: "Surgical VR",
            PackageId: packageId,
            SourceRoot: Path.Combine(workspaceRoot, "example deployment files"),
            AndroidContentRoot: $"/storage/emulated/0/Android/obb/{packageId}",
            Version: "local-sample",
            Channel: "local",
            ContentSourcePrefix: packageId);
    }
}

public sealed record ReleaseFile(
    string RelativePath,
    long SizeBytes,
    string Sha256,
    string Target,
    bool Required = true)
{
    /// <summary>
    /// Defaults to RelativePath, but a with-expression that changes only RelativePath keeps the old
    /// value here.
    /// </summary>
    public string SourceRelativePath { get; init; } = RelativePath;
    public string? QuickFingerprint { get; init; }
    public string? VerificationPath { get; init; }
    public string? ModuleId { get; init; }
}

public sealed record PathValidationResult(bool IsValid, string CanonicalPath, string? Error)
{
    public static PathValidationResult Valid(string canonicalPath) => new(true, canonicalPath, null);
    /// <summary>
    /// CanonicalPath holds the unchecked input here, not a canonical form.
    /// </summary>
    public static PathValidationResult Invalid(string path, string error) => new(false, path, error);
}
