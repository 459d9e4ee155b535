/*
 * Checks that the selected training modules of a release are complete before delivery, and throws
 * ReleasePackageValidationException with every collected issue joined into one message. FindIssues
 * works only from the release's published file list: for each module it requires module.json,
 * thumbnail.jpg and an Android .bundle directly under the module folder, and EnsureValid wraps it.
 * EnsureLocalDescriptorsValid instead reads each module's downloaded module.json under a source
 * root, checks its schema and required strings, and confirms that its thumbnail and bundle
 * references appear in the file list. Both methods act only when the release's package id matches
 * Selriza360PackageId; any other app passes unchecked.
 */
using System.Text.Json;

namespace Selriza.Provisioner.Core.Library;

public sealed class ReleasePackageValidationException(string message) : Exception(message);

/// <summary>
/// Enforces the v360 module contract after catalog hydration. A downloaded module
/// that lacks its sidecar descriptor, preview image or Android bundle is incomplete:
/// Android discovers what is installed from the per-module module.json files and
/// has no use for a tenant module manifest. Such releases are rejected here.
/// </summary>
public static class AndroidModulePackageValidator
{
    public const string Selriza360PackageId = "com.evladex.app360.vr";

    /// <summary>
    /// Collects everything first and throws once, so the message lists all missing files at the
    /// same time. For a non-matching package id FindIssues returns an empty list, so this method
    /// returns without effect.
    /// </summary>
    public static void EnsureValid(LearningHubRelease release, IEnumerable<string> selectedModuleIds)
    {
        var issues = FindIssues(release, selectedModuleIds);
        if (issues.Count > 0)
        {
            throw new ReleasePackageValidationException(
                $"{release.App.DisplayName} cannot be prepared because its published Android module package is incomplete. {string.Join(" ", issues)} Re-publish the complete module folder; Android discovers installed modules from module.json sidecars and does not use a tenant module manifest.");
        }
    }

    /// <summary>
    /// Unlike FindIssues this reads module.json files from disk under sourceRoot. It catches JSON
    /// and IO errors per module, so one unreadable file does not hide the issues found in other
    /// modules.
    /// </summary>
    public static void EnsureLocalDescriptorsValid(
        LearningHubRelease release,
        IEnumerable<string> selectedModuleIds,
        string sourceRoot)
    {
        if (!string.Equals(release.App.PackageId, Selriza360PackageId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The set is case-insensitive, so duplicate ids collapse into one. Selected ids that match
        // no module in release.Modules are ignored without an issue.
        var selectedIds = selectedModuleIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var issues = new List<string>();
        foreach (var module in release.Modules.Where(module => selectedIds.Contains(module.Id)))
        {
            var moduleRoot = BuildModuleRoot(release.App.Layout.ContentRoot, module.Folder);
            if (moduleRoot is null)
            {
                issues.Add($"{module.DisplayName} has an invalid module folder path.");
                continue;
            }

            var descriptorRelativePath = $"{moduleRoot}/module.json";
            // The relative path is built with forward slashes and converted to the platform
            // separator before it is combined with sourceRoot.
            var descriptorPath = Path.Combine(sourceRoot, descriptorRelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(descriptorPath))
            {
                issues.Add($"{module.DisplayName} is missing its local module.json sidecar.");
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(descriptorPath));
                var root = document.RootElement;
                // schemaVersion must be a JSON number that fits an int and equals 1. A string "1"
                // fails the ValueKind check, and 1.5 fails TryGetInt32.
                if (!root.TryGetProperty("schemaVersion", out var schemaVersion) ||
                    schemaVersion.ValueKind != JsonValueKind.Number ||
                    !schemaVersion.TryGetInt32(out var versionNumber) ||
                    versionNumber != 1)
                {
                    issues.Add($"{module.DisplayName} module.json does not use schemaVersion 1.");
                    // Skipping the rest means a wrong schema produces exactly one issue for that
                    // module; its title and references are not inspected.
                    continue;
                }

                // A missing title or scriptGraph does not stop the loop, so the thumbnail and
                // bundle references are still checked and can add their own issues.
                if (!HasNonEmptyString(root, "title") || !HasNonEmptyString(root, "scriptGraph"))
                {
                    issues.Add($"{module.DisplayName} module.json is missing its title or scriptGraph.");
                }

                // These references are resolved against release.Files, not against the disk, so a
                // file that exists locally but is absent from the release list is still reported.
                ValidateDescriptorReference(release, module, moduleRoot, root, "thumbnail", issues);
                ValidateDescriptorReference(release, module, moduleRoot, root, "bundle", issues);
            }
            catch (JsonException exception)
            {
                issues.Add($"{module.DisplayName} module.json is invalid JSON: {exception.Message}");
            }
            catch (IOException exception)
            {
                issues.Add($"{module.DisplayName} module.json could not be read: {exception.Message}");
            }
        }

        if (issues.Count > 0)
        {
            throw new ReleasePackageValidationException(
                $"{release.App.DisplayName} cannot be prepared because its downloaded Android module metadata is invalid. {string.Join(" ", issues)} Re-publish the complete self-describing module folder.");
        }
    }

    public static IReadOnlyList<string> FindIssues(LearningHubRelease release, IEnumerable<string> selectedModuleIds)
    {
        if (!string.Equals(release.App.PackageId, Selriza360PackageId, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var selectedIds = selectedModuleIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var issues = new List<string>();
        foreach (var module in release.Modules.Where(module => selectedIds.Contains(module.Id)))
        {
            var moduleRoot = BuildModuleRoot(release.App.Layout.ContentRoot, module.Folder);
            if (moduleRoot is null)
            {
                issues.Add($"{module.DisplayName} has an invalid module folder path.");
                continue;
            }

            // Only files with this module's id (case-insensitive) and FileKind "module" count.
            // Their paths are normalized and then compared ordinally, so letter case in the path
            // must match exactly.
            var paths = release.Files
                .Where(file => string.Equals(file.ModuleId, module.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(file.FileKind, "module", StringComparison.OrdinalIgnoreCase))
                .Select(file => Normalize(file.RelativePath))
                .ToHashSet(StringComparer.Ordinal);

            var descriptorPath = $"{moduleRoot}/module.json";
            if (!paths.Contains(descriptorPath))
            {
                issues.Add($"{module.DisplayName} is missing {descriptorPath}.");
            }

            var thumbnailPath = $"{moduleRoot}/thumbnail.jpg";
            if (!paths.Contains(thumbnailPath))
            {
                issues.Add($"{module.DisplayName} is missing {thumbnailPath}.");
            }

            // For a module root "Content/m1" the prefix is "Content/m1/Bundles/Android/".
            // "…/Android/a.bundle" qualifies, "…/Android/sub/a.bundle" does not because of the
            // extra slash, and ".Bundle" fails because the extension check is case-sensitive.
            var bundlePrefix = $"{moduleRoot}/Bundles/Android/";
            var hasBundle = paths.Any(path =>
                path.StartsWith(bundlePrefix, StringComparison.Ordinal) &&
                path.EndsWith(".bundle", StringComparison.Ordinal) &&
                !path[bundlePrefix.Length..].Contains('/'));
            if (!hasBundle)
            {
                issues.Add($"{module.DisplayName} has no Android .bundle file in {bundlePrefix}.");
            }
        }

        return issues;
    }

    /// <summary>
    /// Normalizes both parts, drops blank ones and joins the rest with "/". It returns null when
    /// nothing is left or when any segment is empty, "." or "..". For example, "\\Content\\" plus
    /// "m1/" gives "Content/m1", while "../x" or "a//b" gives null.
    /// </summary>
    private static string? BuildModuleRoot(string contentRoot, string moduleFolder)
    {
        var parts = new[] { contentRoot, moduleFolder }
            .Select(Normalize)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        if (parts.Length == 0 || parts
            .SelectMany(part => part.Split('/'))
            .Any(segment => string.IsNullOrWhiteSpace(segment) || segment is "." or ".."))
        {
            return null;
        }

        return string.Join("/", parts);
    }

    /// <summary>
    /// The property must be a JSON string that contains non-whitespace text; numbers and nulls
    /// fail.
    /// </summary>
    private static bool HasNonEmptyString(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString());

    /// <summary>
    /// Requires the named property to be a string whose path ManifestPath.Canonicalize reports as
    /// valid. That path is taken relative to the module root, and the result must match the
    /// normalized path of a "module" file belonging to this module in release.Files. Each failure
    /// adds one issue and stops further checks for that property.
    /// </summary>
    private static void ValidateDescriptorReference(
        LearningHubRelease release,
        LearningHubModule module,
        string moduleRoot,
        JsonElement descriptor,
        string propertyName,
        ICollection<string> issues)
    {
        if (!descriptor.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            issues.Add($"{module.DisplayName} module.json is missing its {propertyName} path.");
            return;
        }

        var canonical = Manifest.ManifestPath.Canonicalize(value.GetString() ?? "");
        if (!canonical.IsValid)
        {
            issues.Add($"{module.DisplayName} module.json has an invalid {propertyName} path.");
            return;
        }

        // The descriptor path is relative to the module folder. For example, a canonical path
        // "thumbnail.jpg" under root "Content/m1" must appear in the file list as
        // "Content/m1/thumbnail.jpg".
        var expectedPath = $"{moduleRoot}/{canonical.CanonicalPath}";
        if (!release.Files.Any(file =>
                string.Equals(file.ModuleId, module.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(file.FileKind, "module", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Normalize(file.RelativePath), expectedPath, StringComparison.Ordinal)))
        {
            issues.Add($"{module.DisplayName} module.json references missing {propertyName} file {expectedPath}.");
        }
    }

    /// <summary>
    /// Turns backslashes into forward slashes and trims only leading and trailing slashes; doubled
    /// inner slashes and dot segments are left in place. For example, "\\a\\b\\" becomes "a/b".
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');
}
