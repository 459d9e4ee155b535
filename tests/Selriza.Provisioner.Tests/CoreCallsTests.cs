/*
 * Tests two core calls against real temporary folders: the local catalog reader and the install
 * path that runs from planner to fake headset transport. Each test builds its own temporary
 * directories with Write, so the tests share no state. The second test runs the planner twice,
 * once before and once after the transport applies the plan.
 */
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Tests;

public class CoreCallsTests
{
    /// <summary>
    /// Creates any missing parent folders first, so callers can give nested relative paths such as
    /// "Knee/b/c.bin", then returns the full path for hashing or asserting.
    /// </summary>
    private static string Write(string root, string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void LocalCatalogReaderReadsModulesOfTheSampleApp()
    {
        var workspace = Directory.CreateTempSubdirectory().FullName;
        var app = AppDefinition.SurgicalVrDefault(workspace);
        // Module folders are resolved below SourceRoot, then the package id, then SurgeryVR, so
        // the sample files must sit exactly here.
        var surgery = Path.Combine(app.SourceRoot, "com.evladex.surgicalvr", "SurgeryVR");
        // Hip has no displayName and no folder on disk, and it is explicitly disabled, so it
        // checks that a listed module can still appear with zero contents.
        Write(surgery, "modules.json", """{"modules":[{"moduleId":"knee","displayName":"Knee","folder":"Knee"},{"moduleId":"hip","folder":"Hip","enabled":false}]}""");
        Write(surgery, "Knee/a.bundle", "12345");
        Write(surgery, "Knee/b/c.bin", "678");

        var catalog = new LocalCatalogReader().Read(app);

        Assert.True(catalog.SourceExists);
        // Three files in all: modules.json, a.bundle and c.bin.
        Assert.Equal(3, catalog.FileCount);
        Assert.Equal(new[] { "knee", "hip" }, catalog.Modules.Select(module => module.ModuleId));
        // Knee sums its nested files: "12345" is 5 bytes and "678" is 3 bytes, giving 8 bytes in 2
        // files.
        Assert.Equal((8L, 2, true), (catalog.Modules[0].SizeBytes, catalog.Modules[0].FileCount, catalog.Modules[0].Enabled));
        Assert.Equal((0L, 0, false), (catalog.Modules[1].SizeBytes, catalog.Modules[1].FileCount, catalog.Modules[1].Enabled));
        // A root that does not exist reports SourceExists false.
        Assert.False(new LocalCatalogReader().Read(app with { SourceRoot = Path.Combine(workspace, "none") }).SourceExists);
    }

    [Fact]
    public async Task FakeHeadsetTransportAppliesAPlanToAFolderHeadset()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var headset = Directory.CreateTempSubdirectory().FullName;
        var contentRoot = "/storage/emulated/0/Android/obb/com.example";
        // The fake headset mirrors device paths under a local folder, so the leading slash is
        // trimmed to make the content root relative to that folder.
        var headsetContent = Path.Combine(headset, contentRoot.TrimStart('/'));
        var sha = await QuickFingerprint.ComputeSha256Async(Write(source, "Content/m1/a.bin", "module file"));
        // "stale files" is 11 bytes, the same as "module file", so the planner must replace this
        // file by its content check and not by its size.
        Write(headsetContent, "m1/a.bin", "stale files");
        // Not in the manifest, so the plan removes it.
        Write(headsetContent, "old/extra.bin", "not selected");
        var manifest = new ReleaseManifest
        {
            AppKey = "example",
            DisplayName = "Example",
            PackageId = "com.example",
            Version = "1",
            Channel = "stable",
            AndroidContentRoot = contentRoot,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            ManifestHash = "hash",
            Files = [new ReleaseFile("m1/a.bin", 11, sha, "android_content") { SourceRelativePath = "Content/m1/a.bin" }]
        };
        var transport = new FakeHeadsetTransport(headset);
        var planner = new InstallPlanner();

        var plan = planner.CreatePlan(manifest, await transport.ListFilesAsync(manifest));
        Assert.Equal(
            new[] { InstallActionKind.ReplaceFile, InstallActionKind.RemoveUnexpectedFile, InstallActionKind.WriteReleaseMarker },
            plan.Actions.Select(action => action.Kind));
        // Only the replaced file counts toward transfer: 11 bytes.
        Assert.Equal(11, plan.TransferBytes);

        await transport.InstallAsync(manifest, source, plan);

        Assert.Equal("module file", File.ReadAllText(Path.Combine(headsetContent, "m1", "a.bin")));
        Assert.False(File.Exists(Path.Combine(headsetContent, "old", "extra.bin")));
        Assert.Contains("\"manifestHash\": \"hash\"", File.ReadAllText(Path.Combine(headsetContent, ".selriza-release.json")));
        // After the install the headset matches the manifest, so a second plan leaves the file and
        // transfers nothing.
        var again = planner.CreatePlan(manifest, await transport.ListFilesAsync(manifest));
        Assert.Equal(InstallActionKind.LeaveExisting, again.Actions[0].Kind);
        Assert.Equal(0, again.TransferBytes);
    }
}
