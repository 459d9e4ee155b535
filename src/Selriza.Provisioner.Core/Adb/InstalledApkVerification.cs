/*
 * Holds an installed-app check outcome with detail text and optional version strings.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record InstalledApkVerification(
    InstalledApkVerificationStatus Status,
    string Detail,
    string? VersionName = null,
    string? VersionCode = null)
{
    /// <summary>
    /// True only for the Match status.
    /// </summary>
    public bool IsExactMatch => Status == InstalledApkVerificationStatus.Match;
}
