/*
 * Describes one app's local source folder: whether it exists, its file count and byte total across
 * all subfolders, and the modules its modules.json lists. Read walks the whole tree once for the
 * totals. ReadModules then parses the manifest and walks each module folder again for per-module
 * sizes, so module files are counted in both the app totals and their module's totals. GetString
 * and GetBool fill in defaults for absent or mistyped properties, so a partial manifest still
 * yields entries.
 */
using System.Text.Json;
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Catalog;

public sealed class LocalCatalogReader
{
    public ProvisionerAppCatalog Read(AppDefinition app)
    {
        // A missing root gives an empty catalog with SourceExists false rather than an exception.
        if (!Directory.Exists(app.SourceRoot))
        {
            return new ProvisionerAppCatalog(
                app.AppKey,
                app.DisplayName,
                app.Version,
                app.SourceRoot,
                SourceExists: false,
                TotalSizeBytes: 0,
                FileCount: 0,
                Modules: []);
        }

        // Materialised once so that the sum and the count below come from the same listing.
        var files = Directory.EnumerateFiles(app.SourceRoot, "*", SearchOption.AllDirectories)
            .Select(path => new FileInfo(path))
            .ToArray();

        var modules = ReadModules(app);
        return new ProvisionerAppCatalog(
            app.AppKey,
            app.DisplayName,
            app.Version,
            app.SourceRoot,
            SourceExists: true,
            TotalSizeBytes: files.Sum(file => file.Length),
            FileCount: files.Length,
            Modules: modules);
    }

    private static IReadOnlyList<ProvisionerModule> ReadModules(AppDefinition app)
    {
        // Falls back to PackageId when the app sets no content prefix.
        var contentPrefix = app.ContentSourcePrefix ?? app.PackageId;
        var manifestPath = Path.Combine(app.SourceRoot, contentPrefix, "SurgeryVR", "modules.json");
        if (!File.Exists(manifestPath))
        {
            return [];
        }

        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        // A manifest without a "modules" array yields no modules; text that is not valid JSON
        // makes Parse throw.
        if (!document.RootElement.TryGetProperty("modules", out var modulesElement) ||
            modulesElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var modules = new List<ProvisionerModule>();
        foreach (var moduleElement in modulesElement.EnumerateArray())
        {
            var folder = GetString(moduleElement, "folder");
            // When "folder" is absent it is "", which Path.Combine skips, so the root becomes the
            // SurgeryVR folder itself.
            var moduleRoot = Path.Combine(app.SourceRoot, contentPrefix, "SurgeryVR", folder);
            // A listed folder that does not exist still yields a module, with zero bytes and
            // files.
            var moduleFiles = Directory.Exists(moduleRoot)
                ? Directory.EnumerateFiles(moduleRoot, "*", SearchOption.AllDirectories).Select(path => new FileInfo(path)).ToArray()
                : [];

            modules.Add(new ProvisionerModule(
                ModuleId: GetString(moduleElement, "moduleId"),
                DisplayName: GetString(moduleElement, "displayName"),
                Folder: folder,
                Description: GetString(moduleElement, "description"),
                Enabled: GetBool(moduleElement, "enabled"),
                SizeBytes: moduleFiles.Sum(file => file.Length),
                FileCount: moduleFiles.Length));
        }

        return modules;
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        // Any non-string value, including JSON null, reads as "".
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static bool GetBool(JsonElement element, string propertyName)
    {
        // Only an explicit JSON false disables a module; a missing property, true, or any other
        // value type counts as enabled.
        return !element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.False;
    }
}
