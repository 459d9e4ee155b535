/*
 * Holds one headset's pre-flight check results: the constructor values are always supplied, while
 * the init-only properties stay null unless set.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record HeadsetPreflightResult(
    string Serial,
    string Model,
    string AndroidSdk,
    bool PackageInstalled,
    bool ContentRootExists,
    bool WriteProbePassed,
    string FreeSpace,
    IReadOnlyList<string> Warnings)
{
    public InstalledApkVerification? InstalledApk { get; init; }
    public long? AvailableBytes { get; init; }
    public int? BatteryLevel { get; init; }
    public bool? IsCharging { get; init; }
}
