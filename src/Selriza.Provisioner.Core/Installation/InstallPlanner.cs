/*
 * Compares a release manifest with a headset's file inventory and turns the differences into an
 * ordered list of install actions. Only manifest entries targeted at "android_content" are
 * planned, and each one gets a single push, replace or leave action, decided by presence first,
 * then size, then content fingerprint. Headset files outside that set are queued for removal, and
 * a release-marker write is always appended last.
 */
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Installation;

public sealed class InstallPlanner
{
    public InstallPlan CreatePlan(ReleaseManifest manifest, HeadsetFileInventory inventory)
    {
        var actions = new List<InstallAction>();
        // This set is used later to spot unexpected headset files; ordinal comparison means paths
        // that differ only in letter case count as different files.
        var expected = manifest.Files
            .Where(static file => file.Target == "android_content")
            .Select(static file => file.RelativePath)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var file in manifest.Files)
        {
            if (file.Target != "android_content")
            {
                continue;
            }

            if (!inventory.Files.TryGetValue(file.RelativePath, out var headsetSize))
            {
                actions.Add(new InstallAction(
                    InstallActionKind.PushFile,
                    file.RelativePath,
                    file.SizeBytes,
                    "File is missing on headset."));
                continue;
            }

            // A size mismatch decides the case without looking at fingerprints; for example, 1000
            // bytes on the headset against 1024 in the manifest gives ReplaceFile.
            if (headsetSize != file.SizeBytes)
            {
                actions.Add(new InstallAction(
                    InstallActionKind.ReplaceFile,
                    file.RelativePath,
                    file.SizeBytes,
                    "Headset file size differs."));
                continue;
            }

            var expectedContentCheck = GetExpectedContentCheck(file);
            // When the manifest gives no fingerprint, the file is replaced even if the sizes
            // match, because its content cannot be confirmed.
            if (string.IsNullOrWhiteSpace(expectedContentCheck))
            {
                actions.Add(new InstallAction(
                    InstallActionKind.ReplaceFile,
                    file.RelativePath,
                    file.SizeBytes,
                    "Headset file has no source fingerprint to verify."));
                continue;
            }

            if (!inventory.ContentChecks.TryGetValue(file.RelativePath, out var actualContentCheck))
            {
                // The reason includes any recorded verification error for this path; otherwise it
                // falls back to a generic message.
                var reason = inventory.ContentCheckErrors.TryGetValue(file.RelativePath, out var error)
                    ? "Headset file could not be verified: " + error
                    : "Headset file content was not verified.";

                actions.Add(new InstallAction(
                    InstallActionKind.ReplaceFile,
                    file.RelativePath,
                    file.SizeBytes,
                    reason));
                continue;
            }

            // Case-insensitive, so the same hex digest written in upper or lower case still counts
            // as a match.
            if (!string.Equals(actualContentCheck, expectedContentCheck, StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(new InstallAction(
                    InstallActionKind.ReplaceFile,
                    file.RelativePath,
                    file.SizeBytes,
                    "Headset file content differs from Learning Hub."));
                continue;
            }

            actions.Add(new InstallAction(
                InstallActionKind.LeaveExisting,
                file.RelativePath,
                file.SizeBytes,
                "Headset file matches the Learning Hub fingerprint."));
        }

        // Sorting by key makes the order of removals repeatable whatever order the inventory's
        // dictionary yields; each removal records the headset's own size.
        foreach (var file in inventory.Files.OrderBy(static file => file.Key, StringComparer.Ordinal))
        {
            if (!expected.Contains(file.Key))
            {
                actions.Add(new InstallAction(
                    InstallActionKind.RemoveUnexpectedFile,
                    file.Key,
                    file.Value,
                    "File is on the headset but was not selected."));
            }
        }

        // Added after every transfer and removal action, with a size of 0.
        actions.Add(new InstallAction(
            InstallActionKind.WriteReleaseMarker,
            ".selriza-release.json",
            0,
            "Write release marker after content transfer."));

        return new InstallPlan(actions);
    }

    /// <summary>
    /// Prefers QuickFingerprint and falls back to Sha256, returning null when both are blank or
    /// whitespace.
    /// </summary>
    private static string? GetExpectedContentCheck(ReleaseFile file)
    {
        if (!string.IsNullOrWhiteSpace(file.QuickFingerprint))
        {
            return file.QuickFingerprint;
        }

        return string.IsNullOrWhiteSpace(file.Sha256) ? null : file.Sha256;
    }
}
