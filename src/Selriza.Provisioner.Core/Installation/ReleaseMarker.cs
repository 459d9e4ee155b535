/*
 * Records for reporting install progress, summarising a planned set of install actions and marking
 * the installed release. Progress turns byte counts into a percentage, and the plan totals bytes
 * by action kind so callers can show download and removal sizes and skip plans that change
 * nothing.
 */
using Selriza.Provisioner.Core.Manifest;
using System.Text.Json;

namespace Selriza.Provisioner.Core.Installation;

public sealed record InstallProgress(
    string Stage,
    string Message,
    string? RelativePath,
    int CompletedItems,
    int TotalItems,
    long CompletedBytes,
    long TotalBytes)
{
    public bool HasPercentage => TotalBytes > 0;

    public int Percent
    {
        get
        {
            // A zero or negative total gives 0 instead of dividing by zero; for example, 512 of
            // 2048 bytes rounds to 25, and an overshoot is clamped to 100.
            return TotalBytes <= 0
                ? 0
                : (int)Math.Clamp(Math.Round((double)CompletedBytes * 100 / TotalBytes), 0, 100);
        }
    }
}

public sealed record InstallPlan(IReadOnlyList<InstallAction> Actions)
{
    public long TransferBytes => Actions
        .Where(action => action.Kind is InstallActionKind.PushFile or InstallActionKind.ReplaceFile)
        .Sum(action => action.SizeBytes);

    public long RemovalBytes => Actions
        .Where(action => action.Kind == InstallActionKind.RemoveUnexpectedFile)
        .Sum(action => action.SizeBytes);

    public int UnexpectedFileCount => Actions.Count(action => action.Kind == InstallActionKind.RemoveUnexpectedFile);

    /// <summary>
    /// False for an empty list or one where every action is LeaveExisting.
    /// </summary>
    public bool HasWork => Actions.Any(action => action.Kind != InstallActionKind.LeaveExisting);
}

public sealed record ReleaseMarker(
    int SchemaVersion,
    string AppKey,
    string PackageId,
    string Version,
    string ManifestHash,
    DateTimeOffset InstalledAtUtc,
    string ProvisionerVersion);
