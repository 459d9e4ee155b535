/*
 * Turns a release-relative path into its one canonical form: forward slashes, no leading or
 * trailing slash, and no empty, "." or ".." segment, so that it can never leave its root.
 */
namespace Selriza.Provisioner.Core.Manifest;

public static class ManifestPath
{
    public static PathValidationResult Canonicalize(string path)
    {
        var normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') || Path.IsPathRooted(normalized) || normalized.Contains(':'))
        {
            return PathValidationResult.Invalid(path, "The path must be relative.");
        }

        var segments = normalized.TrimEnd('/').Split('/');
        if (segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment is "." or ".."))
        {
            return PathValidationResult.Invalid(path, "The path has an empty, '.' or '..' segment.");
        }

        return PathValidationResult.Valid(string.Join('/', segments));
    }
}
