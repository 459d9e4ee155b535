/*
 * Positional records describe an app's catalog entry and each of its modules, with byte sizes and
 * file counts, and the app holds its modules as a read-only list.
 */
namespace Selriza.Provisioner.Core.Catalog;

public sealed record ProvisionerModule(
    string ModuleId,
    string DisplayName,
    string Folder,
    string Description,
    bool Enabled,
    long SizeBytes,
    int FileCount);

/// <summary>
/// SourceExists is stored as a flag beside SourceRoot, so a missing source is a value here and not
/// an error.
/// </summary>
public sealed record ProvisionerAppCatalog(
    string AppKey,
    string DisplayName,
    string Version,
    string SourceRoot,
    bool SourceExists,
    long TotalSizeBytes,
    int FileCount,
    IReadOnlyList<ProvisionerModule> Modules);
