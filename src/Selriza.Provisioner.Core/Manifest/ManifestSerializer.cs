/*
 * The JSON form of manifests, markers and saved catalogues: camelCase names, indented.
 */
using System.Text.Json;

namespace Selriza.Provisioner.Core.Manifest;

public static class ManifestSerializer
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
