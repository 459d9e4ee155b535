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
/// ContentRoot is the folder inside the release that holds the app's content, and ModuleRoot the
/// folder inside it that holds one folder per module.
/// </summary>
public sealed record LearningHubLayout(
    string ContentRoot,
    string ModuleRoot);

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

/// <summary>
/// One published file: FileKind is "apk", "shared" or "module", and ModuleId names the module
/// that a module file belongs to.
/// </summary>
public sealed record LearningHubFile(
    string RelativePath,
    string FileKind,
    long SizeBytes,
    string Sha256,
    string DownloadUrl,
    string? ModuleId = null,
    string? QuickFingerprint = null,
    string? VerificationPath = null);

public sealed record LearningHubTenant(
    string Code,
    string Name);

/// <summary>KeyTenantCode is set when the access key belongs to one tenant, which is then the only one.</summary>
public sealed record LearningHubTenantList(
    IReadOnlyList<LearningHubTenant> Tenants,
    string? KeyTenantCode = null);
