/*
 * One downloadable Platform Tools archive from the repository listing: its version, where to fetch
 * it, its size and the checksum that the download must match.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record PlatformToolsPackage(
    PlatformToolsVersion Version,
    Uri DownloadUri,
    long SizeBytes,
    string ChecksumType,
    string Checksum);
