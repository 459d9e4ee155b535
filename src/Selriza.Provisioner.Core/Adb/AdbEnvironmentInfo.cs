namespace Selriza.Provisioner.Core.Adb;

/// <summary>
/// Snapshot of the host's adb environment — the client version, the running
/// adb server version, the server binary path on disk, and the transport
/// backend the server is using.
/// </summary>
public sealed record AdbEnvironmentInfo(
    string ClientPath,
    PlatformToolsVersion? ClientVersion,
    string ServerPath,
    PlatformToolsVersion? ServerVersion,
    string UsbBackend);
