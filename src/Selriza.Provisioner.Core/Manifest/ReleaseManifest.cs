/*
 * An immutable record that describes one release: app identity, package id, version, channel,
 * Android content root, creation time, the list of files and a manifest hash. It also has one
 * computed flag, which is left out of JSON serialization.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Selriza.Provisioner.Core.Manifest;

public sealed record ReleaseManifest
{
    public int SchemaVersion { get; init; } = 1;
    public required string AppKey { get; init; }
    public required string DisplayName { get; init; }
    public required string PackageId { get; init; }
    public required string Version { get; init; }
    public required string Channel { get; init; }
    public required string AndroidContentRoot { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required IReadOnlyList<ReleaseFile> Files { get; init; }
    public string ManifestHash { get; init; } = "";

    /// <summary>
    /// True only when every file has a non-blank Sha256. An empty Files list also yields true,
    /// because All over no items returns true.
    /// </summary>
    [JsonIgnore]
    public bool HasCryptographicHashes => Files.All(file => !string.IsNullOrWhiteSpace(file.Sha256));

    /// <summary>The folder of the release that is copied to AndroidContentRoot.</summary>
    public string SourceContentRoot { get; init; } = "";

    /// <summary>
    /// Where a published file lands under AndroidContentRoot: its path inside SourceContentRoot.
    /// </summary>
    public string GetInstallRelativePath(Library.LearningHubFile file)
    {
        var prefix = SourceContentRoot.Trim('/') + "/";
        var path = file.RelativePath.Replace('\\', '/');
        return prefix.Length > 1 && path.StartsWith(prefix, StringComparison.Ordinal) ? path[prefix.Length..] : path;
    }

    /// <summary>
    /// The manifest of the given files of a release: the APK is installed, every other file is
    /// copied to the headset's content root at its install path.
    /// </summary>
    public static ReleaseManifest FromRelease(Library.LearningHubRelease release, IEnumerable<Library.LearningHubFile> files)
    {
        var manifest = new ReleaseManifest
        {
            AppKey = release.App.Key,
            DisplayName = release.App.DisplayName,
            PackageId = release.App.PackageId,
            Version = release.Build.Version,
            Channel = release.Build.Channel,
            AndroidContentRoot = release.App.AndroidContentRoot,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            ManifestHash = release.ManifestHash,
            SourceContentRoot = release.App.Layout.ContentRoot,
            Files = []
        };
        return manifest with
        {
            Files = files.Select(file =>
            {
                var isApk = string.Equals(file.FileKind, "apk", StringComparison.OrdinalIgnoreCase);
                return new ReleaseFile(
                    isApk ? file.RelativePath : manifest.GetInstallRelativePath(file),
                    file.SizeBytes,
                    file.Sha256,
                    isApk ? "android_apk" : "android_content")
                {
                    SourceRelativePath = file.RelativePath,
                    QuickFingerprint = file.QuickFingerprint,
                    VerificationPath = file.VerificationPath,
                    ModuleId = file.ModuleId
                };
            }).ToArray()
        };
    }
}
