/*
 * Pairs a platform tools version with its install directory and adb path.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record PlatformToolsInstallation(
    PlatformToolsVersion Version,
    string InstallDirectory,
    string AdbPath);
