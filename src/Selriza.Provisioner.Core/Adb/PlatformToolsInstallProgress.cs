/*
 * Reports install progress as a message plus byte counts that default to zero.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record PlatformToolsInstallProgress(
    string Message,
    long BytesReceived = 0,
    long TotalBytes = 0);
