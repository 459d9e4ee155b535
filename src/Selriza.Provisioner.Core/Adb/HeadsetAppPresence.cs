namespace Selriza.Provisioner.Core.Adb;

/// <summary>Describes app-owned headset state.</summary>
public sealed record HeadsetAppPresence(
    bool PackageInstalled,
    bool ContentRootExists,
    int ContentFileCount,
    long ContentBytes)
{
    /// <summary>Gets whether any app-owned state is present.</summary>
    public bool IsPresent => PackageInstalled || ContentFileCount > 0;
}
