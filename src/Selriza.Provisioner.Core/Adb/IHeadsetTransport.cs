/*
 * Declares the contract for naming, listing and installing to a connected headset, together with
 * enums for the desktop host OS and for the outcome of checking an installed APK against its
 * source.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Selriza.Provisioner.Core.Installation;

namespace Selriza.Provisioner.Core.Adb;

public interface IHeadsetTransport
{
    Task<string> GetDeviceNameAsync(CancellationToken cancellationToken = default);

    Task<HeadsetFileInventory> ListFilesAsync(
        string androidContentRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the overload that takes a content root path, this one works from a release manifest
    /// and can report progress while it lists files.
    /// </summary>
    Task<HeadsetFileInventory> ListFilesAsync(
        Manifest.ReleaseManifest manifest,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task InstallAsync(
        Manifest.ReleaseManifest manifest,
        string sourceRoot,
        InstallPlan plan,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public enum PlatformToolsHost
{
    Windows,
    MacOs,
    Linux
}

public enum InstalledApkVerificationStatus
{
    NoSourceApk,
    NotInstalled,
    Match,
    Different,
    Unavailable
}
