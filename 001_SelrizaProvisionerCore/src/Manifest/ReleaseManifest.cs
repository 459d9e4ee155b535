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

    /// <summary>
    /// Where a published file lands under AndroidContentRoot: the path of the manifest file built
    /// from it, or its own path when the manifest holds none.
    /// </summary>
    public string GetInstallRelativePath(Library.LearningHubFile file)
        => Files.FirstOrDefault(item => item.SourceRelativePath == file.RelativePath)?.RelativePath ?? file.RelativePath;
}
