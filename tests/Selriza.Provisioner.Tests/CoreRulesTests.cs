/*
 * Unit tests for the rules under the provisioner's jobs, run without the desktop window. They
 * cover relative path canonicalization, parsing adb and platform-tools version text, picking a
 * package from a repository listing, building manifests from a release, local verification, the
 * sampled fingerprint, install planning and parsing of preflight output. Most tests derive a
 * manifest from the shared Release fixture with ReleaseManifest.FromRelease, then swap in their
 * own Files list. The last test drives the adb stub script against a temporary folder named by an
 * environment variable.
 */
using System.Diagnostics;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Tests;

/// <summary>The rules under the jobs: paths, versions, manifests, checks and plans.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// Shared release with an apk, a shared content file and a module file tied to module "app-m1"
    /// through its last argument. The layout puts content under "Content" and modules under
    /// "Modules".
    /// </summary>
    private static readonly LearningHubRelease Release = new(
        "app-1",
        "hash",
        new LearningHubApp("app", "App", "com.example.app", "/storage/emulated/0/Android/obb/com.example.app", new LearningHubLayout("Content", "Modules")),
        new LearningHubBuild("1", "stable", "verified", 3, 6),
        [new LearningHubModule("app-m1", "m1", "Module 1", "Modules/m1")],
        [
            new LearningHubFile("App.apk", "apk", 1, "", ""),
            new LearningHubFile("Content/shared/a.txt", "shared", 2, "", ""),
            new LearningHubFile("Content/Modules/m1/b.bin", "module", 3, "", "", "app-m1"),
        ]);

    [Fact]
    public void ManifestPathKeepsRelativePathsInsideTheirRoot()
    {
        // Backslashes become forward slashes and the trailing separator is dropped.
        Assert.Equal("a/b/c.txt", ManifestPath.Canonicalize(@"a\b/c.txt/").CanonicalPath);
        // Rejected in turn: empty, leading parent step, inner parent step, doubled separator,
        // absolute path, drive letter and a "." segment.
        foreach (var unsafePath in new[] { "", "../x", "a/../b", "a//b", "/etc/passwd", "C:/x", "./a" })
        {
            Assert.False(ManifestPath.Canonicalize(unsafePath).IsValid, unsafePath);
        }
    }

    [Fact]
    public void PlatformToolsVersionsParseFromAdbTextAndOrderPartByPart()
    {
        // The client version comes from the "Version 35.0.2-…" line with its build suffix dropped,
        // not from the "1.0.41" bridge line. The server text "36.1" gets a patch of 0.
        Assert.Equal(new PlatformToolsVersion(35, 0, 2), AdbEnvironmentInspector.ParseClientVersion("Android Debug Bridge version 1.0.41\nVersion 35.0.2-12147458\n"));
        Assert.Equal(new PlatformToolsVersion(36, 1, 0), AdbEnvironmentInspector.ParseServerVersion("usb_backend: LIBUSB\nversion: \"36.1\"\n"));
        Assert.False(PlatformToolsVersion.TryParse("unknown", out _));
        // Parts are compared numerically and in order, so a minor of 1 outranks a patch of 10:
        // 35.0.10 is less than 35.1.0.
        Assert.True(new PlatformToolsVersion(35, 0, 10).CompareTo(new PlatformToolsVersion(35, 1, 0)) < 0);
        // Max relies on the same ordering, so 36.0.0 beats 9.9.9.
        Assert.Equal("36.0.0", new[] { new PlatformToolsVersion(9, 9, 9), new PlatformToolsVersion(36, 0, 0) }.Max().ToString());
    }

    [Fact]
    public void ListingGivesTheNewestStablePackageWithAnArchiveForTheHost()
    {
        // The 37 package is on the canary channel, so it is ignored. The 36.1 stable package has
        // only a Windows archive, so a Linux host falls back to 36.0.0. The version-only parse
        // ignores the host and returns 36.1.
        const string listing = """
            <repo><channel id="c0">stable</channel><channel id="c3">canary</channel>
            <remotePackage path="platform-tools"><revision><major>37</major></revision><channelRef ref="c3"/>
              <archives><archive><complete><size>1</size><checksum type="sha1">aa</checksum><url>canary.zip</url></complete><host-os>linux</host-os></archive></archives></remotePackage>
            <remotePackage path="platform-tools"><revision><major>36</major><minor>1</minor></revision><channelRef ref="c0"/>
              <archives><archive><complete><size>1</size><checksum>bb</checksum><url>windows.zip</url></complete><host-os>windows</host-os></archive></archives></remotePackage>
            <remotePackage path="platform-tools"><revision><major>36</major></revision><channelRef ref="c0"/>
              <archives><archive><complete><size>5</size><checksum type="sha256">cc</checksum><url>linux.zip</url></complete><host-os>linux</host-os></archive></archives></remotePackage>
            </repo>
            """;

        var package = PlatformToolsReleaseClient.ParseLatestStablePackage(listing, PlatformToolsHost.Linux)!;

        // The checksum type comes from the archive's type attribute, here sha256, and the size
        // from the complete element, here 5.
        Assert.Equal((new PlatformToolsVersion(36, 0, 0), "sha256", "cc", 5L), (package.Version, package.ChecksumType, package.Checksum, package.SizeBytes));
        // The test only checks the end of the uri, so it does not pin down which base the relative
        // url is resolved against.
        Assert.EndsWith("/linux.zip", package.DownloadUri.ToString());
        Assert.Equal(new PlatformToolsVersion(36, 1, 0), PlatformToolsReleaseClient.ParseLatestStableVersion(listing));
    }

    [Fact]
    public void ManifestOfAReleaseInstallsTheApkAndCopiesContentBelowItsContentRoot()
    {
        // Only the apk and the shared file are taken. The module file is left out to show that
        // install paths can still be computed for files outside the manifest.
        var manifest = ReleaseManifest.FromRelease(Release, Release.Files.Take(2));

        // The apk keeps its path as an android_apk target. The content file loses its "Content/"
        // prefix for the device path but keeps the full path as its source.
        Assert.Equal(
            new[] { ("App.apk", "android_apk", "App.apk"), ("shared/a.txt", "android_content", "Content/shared/a.txt") },
            manifest.Files.Select(file => (file.RelativePath, file.Target, file.SourceRelativePath)));
        // The module file maps below the content root with its "Content/" prefix removed.
        Assert.Equal("Modules/m1/b.bin", manifest.GetInstallRelativePath(Release.Files[2]));
    }

    [Fact]
    public async Task LocalCheckTellsMissingWrongSizeDifferentUnfingerprintedAndMatchingFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "size", "same", "changed", "plain" })
        {
            // Each file holds "abc", which is 3 bytes, and that size is what the manifest entries
            // are compared against.
            File.WriteAllText(Path.Combine(root, name), "abc");
        }

        var sha = await QuickFingerprint.ComputeSha256Async(Path.Combine(root, "same"));
        var manifest = ReleaseManifest.FromRelease(Release, []) with
        {
            Files =
            [
                new ReleaseFile("missing", 3, sha, "android_content"),
                new ReleaseFile("size", 4, sha, "android_content"),
                new ReleaseFile("same", 3, sha.ToUpperInvariant(), "android_content"),
                new ReleaseFile("changed", 3, new string('0', 64), "android_content"),
                new ReleaseFile("plain", 3, "", "android_content"),
            ]
        };

        var summary = await LocalReleaseVerifier.VerifyAsync(manifest, root);

        Assert.Equal(
            new[] { VerificationStatus.Missing, VerificationStatus.WrongSize, VerificationStatus.UpToDate, VerificationStatus.HashMismatch, VerificationStatus.Untrusted },
            summary.Files.Select(file => file.Status));
        // Missing counts only "missing". Failed counts WrongSize and HashMismatch, which is 2.
        // Warnings counts the single Untrusted file.
        Assert.Equal((1, 2, 1), (summary.Missing, summary.Failed, summary.Warnings));
    }

    [Fact]
    public async Task QuickFingerprintOfALargeFileIsTheOneAHeadsetShellComputes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "large.bin");
        // The file is 3 × SampleBytes + 5 bytes, so its middle stretch from SampleBytes to 2 ×
        // SampleBytes + 5 is never sampled.
        var bytes = new byte[3 * QuickFingerprint.SampleBytes + 5];
        new Random(7).NextBytes(bytes);
        await File.WriteAllBytesAsync(path, bytes);
        // Builds the same fingerprint in a POSIX shell: the relative path and byte length, each
        // followed by a newline, then the first and last SampleBytes bytes, all piped to
        // sha256sum. The test needs /bin/sh, head, tail and sha256sum on the host.
        var shell = Process.Start(new ProcessStartInfo(
            "/bin/sh",
            ["-c", $"{{ printf '%s\\n%s\\n' 'Modules/large.bin' {bytes.Length}; head -c {QuickFingerprint.SampleBytes} '{path}'; tail -c {QuickFingerprint.SampleBytes} '{path}'; }} | sha256sum"])
        {
            RedirectStandardOutput = true
        })!;

        // sha256sum prints 64 hex characters before the file name, so only those are kept.
        var expected = (await shell.StandardOutput.ReadToEndAsync())[..64];

        Assert.Equal(expected, await QuickFingerprint.ComputeAsync(path, "Modules/large.bin"));
        // Byte 2 × SampleBytes lies in the unsampled middle, because the tail starts at 2 ×
        // SampleBytes + 5, so flipping it leaves the fingerprint unchanged.
        bytes[QuickFingerprint.SampleBytes * 2] ^= 1;
        await File.WriteAllBytesAsync(path, bytes);
        Assert.Equal(expected, await QuickFingerprint.ComputeAsync(path, "Modules/large.bin"));
        // The relative path is part of the hashed text, so the same bytes under another path give
        // another fingerprint.
        Assert.NotEqual(expected, await QuickFingerprint.ComputeAsync(path, "Modules/other.bin"));
    }

    [Fact]
    public void PlannerReplacesFilesItCannotProveAndRemovesWhatWasNotSelected()
    {
        var manifest = ReleaseManifest.FromRelease(Release, []) with
        {
            Files =
            [
                new ReleaseFile("size", 3, "aa", "android_content"),
                new ReleaseFile("nohash", 3, "", "android_content"),
                new ReleaseFile("error", 3, "aa", "android_content"),
                new ReleaseFile("differs", 3, "aa", "android_content"),
                new ReleaseFile("quick", 3, "aa", "android_content") { QuickFingerprint = "qq" },
                new ReleaseFile("app.apk", 3, "aa", "android_apk"),
            ]
        };
        // "extra" is on the headset but absent from the manifest, and "app.apk" is not listed here
        // at all.
        var inventory = new HeadsetFileInventory(new Dictionary<string, long>
        {
            ["size"] = 4, ["nohash"] = 3, ["error"] = 3, ["differs"] = 3, ["quick"] = 3, ["extra"] = 9,
        })
        {
            // "QQ" matches the manifest's "qq" regardless of case, while "bb" differs from "aa".
            ContentChecks = new Dictionary<string, string> { ["differs"] = "bb", ["quick"] = "QQ" },
            ContentCheckErrors = new Dictionary<string, string> { ["error"] = "no checksum" },
        };

        var plan = new InstallPlanner().CreatePlan(manifest, inventory);

        // Messages follow manifest order, then files that were not selected, then the marker. The
        // apk entry adds no message to this list.
        Assert.Equal(
            new[] { "Headset file size differs.", "Headset file has no source fingerprint to verify.", "Headset file could not be verified: no checksum", "Headset file content differs from Learning Hub.", "Headset file matches the Learning Hub fingerprint.", "File is on the headset but was not selected.", "Write release marker after content transfer." },
            plan.Actions.Select(action => action.Message));
        // Transfer is 12 bytes because four 3-byte files are replaced. Removal is the 9 bytes of
        // "extra".
        Assert.Equal((12L, 9L), (plan.TransferBytes, plan.RemovalBytes));
    }

    [Fact]
    public void PreflightReadsFreeStorageAndChargingFromAndroidOutput()
    {
        // The Available column is in 1K blocks, so 2 becomes 2048 bytes.
        Assert.Equal(2048L, AdbHeadsetPreflight.ParseAvailableBytes("Filesystem 1K-blocks Used Available Use% Mounted on\n/dev/fuse 10 8 2 80% /storage/emulated\n"));
        // Output without a df table gives null rather than zero.
        Assert.Null(AdbHeadsetPreflight.ParseAvailableBytes("df: /x: No such file"));
        // Level 12 with both power sources false reads as not charging.
        Assert.Equal((12, false), AdbHeadsetPreflight.ParseBattery("  AC powered: false\n  USB powered: false\n  level: 12\n"));
        // Without power lines, a status of 2 is read as charging.
        Assert.Equal((50, true), AdbHeadsetPreflight.ParseBattery("  level: 50\n  status: 2\n"));
        Assert.Equal((null, null), AdbHeadsetPreflight.ParseBattery("nothing"));
    }

    [Fact]
    public async Task AdbTransportChecksHeadsetFilesByQuickFingerprintOrSha256()
    {
        var headset = Directory.CreateTempSubdirectory().FullName;
        // Points the adb stub at this folder as the headset's file system.
        Environment.SetEnvironmentVariable("SELRIZA_HEADSET", headset);
        var root = Path.Combine(headset, "storage/emulated/0/Android/obb/com.example.app");
        Directory.CreateDirectory(Path.Combine(root, "m1"));
        // 2 × SampleBytes + 1 bytes makes the file larger than two samples, so it is checked by
        // its quick fingerprint.
        var large = new byte[2 * QuickFingerprint.SampleBytes + 1];
        new Random(3).NextBytes(large);
        await File.WriteAllBytesAsync(Path.Combine(root, "m1", "large.bin"), large);
        await File.WriteAllTextAsync(Path.Combine(root, "small.txt"), "small");
        var manifest = ReleaseManifest.FromRelease(Release, []) with
        {
            Files =
            [
                new ReleaseFile("m1/large.bin", large.Length, "", "android_content")
                {
                    QuickFingerprint = await QuickFingerprint.ComputeAsync(Path.Combine(root, "m1", "large.bin"), "m1/large.bin")
                },
                new ReleaseFile("small.txt", 5, await QuickFingerprint.ComputeSha256Async(Path.Combine(root, "small.txt")), "android_content"),
                new ReleaseFile("missing.txt", 5, "aa", "android_content"),
            ]
        };
        // Runs the repository's adb stub script, which is expected to list exactly one device.
        var adb = new AdbCommandRunner(Path.Combine(LearningHubStandIn.RepositoryRoot, "stubs", "adb", "adb"));
        var transport = new AdbHeadsetTransport(adb, (await adb.ListDevicesAsync()).Single().Serial);

        var plan = new InstallPlanner().CreatePlan(manifest, await transport.ListFilesAsync(manifest));

        // Both present files match, so they are left. The absent file is pushed rather than
        // replaced, and the marker comes last.
        Assert.Equal(
            new[] { InstallActionKind.LeaveExisting, InstallActionKind.LeaveExisting, InstallActionKind.PushFile, InstallActionKind.WriteReleaseMarker },
            plan.Actions.Select(action => action.Kind));
    }
}
