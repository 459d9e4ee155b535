/*
 * Immutable positional records nest into one catalog: a schema version and releases, each with an
 * app, a build, and module and file lists.
 */
using System.Collections.Generic;

namespace Selriza.Provisioner.Core.Library;

public sealed record LearningHubReleaseCatalog(
    int SchemaVersion,
    IReadOnlyList<LearningHubRelease> Releases);

public sealed record LearningHubRelease(
    string Id,
    string ManifestHash,
    LearningHubApp App,
    LearningHubBuild Build,
    IReadOnlyList<LearningHubModule> Modules,
    IReadOnlyList<LearningHubFile> Files);

public sealed record LearningHubApp(
    string Key,
    string DisplayName,
    string PackageId,
    string AndroidContentRoot,
    LearningHubLayout Layout);

/// <summary>
/// FileCount and TotalBytes are stored as given; nothing here checks them against the release's
/// Files list.
/// </summary>
public sealed record LearningHubBuild(
    string Version,
    string Channel,
    string Status,
    int FileCount,
    long TotalBytes);

public sealed record LearningHubModule(
    string Id,
    string Key,
    string DisplayName,
    string Folder);
