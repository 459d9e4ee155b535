/*
 * Holds a headset's installed file sizes keyed by path, plus separate path-keyed maps of content
 * check results and check errors.
 */
namespace Selriza.Provisioner.Core.Installation;

public sealed record HeadsetFileInventory(IReadOnlyDictionary<string, long> Files)
{
    /// <summary>
    /// Shared instance whose maps are all empty and compare paths with case-sensitive ordinal keys.
    /// </summary>
    public static HeadsetFileInventory Empty { get; } = new(new Dictionary<string, long>(StringComparer.Ordinal));

    public IReadOnlyDictionary<string, string> ContentChecks { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> ContentCheckErrors { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
