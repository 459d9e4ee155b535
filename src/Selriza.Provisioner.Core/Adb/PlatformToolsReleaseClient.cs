/*
 * Downloads the Android SDK repository listing and picks out the newest platform-tools release on
 * a stable channel. Both public methods fetch the full listing on every call and pass the text to
 * static parsers. The parsers first collect the ids of channels whose text is "stable". They then
 * keep the non-obsolete remotePackage elements with path "platform-tools" whose channelRef points
 * at one of those ids. The version parser reads only the revision numbers, while the package
 * parser also needs a complete archive for the requested host OS; a null parser result becomes an
 * InvalidDataException.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Selriza.Provisioner.Core.Adb;

public sealed class PlatformToolsReleaseClient
{
    public const string OfficialRepositoryUrl = "https://dl.google.com/android/repository/repository2-1.xml";

    /// <summary>
    /// Relative archive urls are resolved against this base, and the trailing slash matters:
    /// without it Uri resolution would replace the last segment, so "x.zip" would land under
    /// .../android/ instead of .../repository/.
    /// </summary>
    private static Uri RepositoryBaseUri => new(
        Environment.GetEnvironmentVariable(RepositoryVariable)?.Trim() is { Length: > 0 } configured
            ? configured.TrimEnd('/') + "/"
            : "https://dl.google.com/android/repository/");

    /// <summary>Points the listing and its relative archive urls at another repository folder.</summary>
    private const string RepositoryVariable = "SELRIZA_PLATFORM_TOOLS_REPOSITORY";

    private static string RepositoryUrl => new Uri(RepositoryBaseUri, "repository2-1.xml").ToString();
    private readonly HttpClient _httpClient;

    /// <summary>
    /// A caller-supplied client is used as given; otherwise a private client is created whose
    /// six-second timeout covers each whole download of the listing.
    /// </summary>
    public PlatformToolsReleaseClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };
    }

    public async Task<PlatformToolsVersion> GetLatestStableVersionAsync(CancellationToken cancellationToken = default)
    {
        // Network failures and timeouts from GetStringAsync reach the caller unchanged; only a
        // listing with no qualifying release is turned into InvalidDataException below.
        var version = ParseLatestStableVersion(await _httpClient.GetStringAsync(
            RepositoryUrl,
            cancellationToken));
        if (version is null)
        {
            throw new InvalidDataException("Google's Android SDK repository did not contain a stable Platform Tools release.");
        }

        return version.Value;
    }

    public async Task<PlatformToolsPackage> GetLatestStablePackageAsync(
        PlatformToolsHost host,
        CancellationToken cancellationToken = default)
    {
        return ParseLatestStablePackage(
            await _httpClient.GetStringAsync(RepositoryUrl, cancellationToken),
            host) ?? throw new InvalidDataException(
                $"Google's Android SDK repository did not contain a stable Platform Tools package for {host}.");
    }

    internal static PlatformToolsVersion? ParseLatestStableVersion(string xml)
    {
        var document = XDocument.Parse(xml, LoadOptions.None);
        // A channel counts as stable when its trimmed text equals "stable" in any case, but ids
        // are then matched ordinally, so "channel-0" and "Channel-0" are different ids.
        var stableChannelIds = document.Descendants()
            .Where(element => element.Name.LocalName == "channel" &&
                              string.Equals(element.Value.Trim(), "stable", StringComparison.OrdinalIgnoreCase))
            .Select(element => element.Attribute("id")?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        var versions = new List<PlatformToolsVersion>();
        var packages = document.Descendants()
            .Where(element => element.Name.LocalName == "remotePackage" &&
                              string.Equals(
                                  element.Attribute("path")?.Value,
                                  "platform-tools",
                                  StringComparison.Ordinal));
        foreach (var package in packages)
        {
            // Only an obsolete attribute reading "true" in any case excludes a package; a missing
            // attribute keeps it.
            if (string.Equals(
                    package.Attribute("obsolete")?.Value,
                    "true",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var channelId = package.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "channelRef")
                ?.Attribute("ref")?.Value;
            if (string.IsNullOrWhiteSpace(channelId) ||
                !stableChannelIds.Contains(channelId))
            {
                continue;
            }

            var revision = package.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "revision");
            // A revision without a parseable major is dropped, while minor and micro become 0 when
            // missing because TryParse sets its out value to 0 on failure; for example major 35
            // with only micro 2 gives 35.0.2.
            if (revision is null ||
                !TryReadPart(revision, "major", out var major))
            {
                continue;
            }

            TryReadPart(revision, "minor", out var minor);
            TryReadPart(revision, "micro", out var micro);
            versions.Add(new PlatformToolsVersion(major, minor, micro));
        }

        // Max uses PlatformToolsVersion's own ordering, and an empty list yields null so that the
        // public method decides how to fail.
        return versions.Count == 0 ? null : versions.Max();
    }

    /// <summary>
    /// Applies the same stable filter through the shared helpers, but a release counts only with a
    /// usable download for the host, so a newer release lacking one is skipped and an older
    /// complete one can win.
    /// </summary>
    internal static PlatformToolsPackage? ParseLatestStablePackage(
        string xml,
        PlatformToolsHost host)
    {
        var document = XDocument.Parse(xml, LoadOptions.None);
        var stableChannelIds = GetStableChannelIds(document);
        var packages = new List<PlatformToolsPackage>();
        foreach (var package in GetStablePlatformToolsPackages(document, stableChannelIds))
        {
            var revision = package.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "revision");
            if (revision is null || !TryReadPart(revision, "major", out var major))
            {
                continue;
            }

            TryReadPart(revision, "minor", out var minor);
            TryReadPart(revision, "micro", out var micro);
            var version = new PlatformToolsVersion(major, minor, micro);
            // Descendants is used rather than Elements so that an archive nested inside a wrapper
            // element is still found; the first archive whose trimmed host-os matches wins.
            var archive = package.Descendants()
                .FirstOrDefault(element => element.Name.LocalName == "archive" &&
                    string.Equals(
                        element.Elements()
                            .FirstOrDefault(child => child.Name.LocalName == "host-os")
                            ?.Value.Trim(),
                        GetHostOs(host),
                        StringComparison.OrdinalIgnoreCase));
            var complete = archive?.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "complete");
            var checksum = complete?.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "checksum");
            var url = complete?.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "url")
                ?.Value.Trim();
            var size = complete?.Elements()
                .FirstOrDefault(element => element.Name.LocalName == "size")
                ?.Value.Trim();
            // A package is skipped when its checksum text is blank, its url is blank, or its size
            // is absent or not a valid long.
            if (checksum is null ||
                string.IsNullOrWhiteSpace(checksum.Value) ||
                string.IsNullOrWhiteSpace(url) ||
                !long.TryParse(size, out var fileSize))
            {
                continue;
            }

            // The checksum type falls back to "sha1" when the attribute is absent.
            packages.Add(new PlatformToolsPackage(
                version,
                new Uri(RepositoryBaseUri, url),
                fileSize,
                checksum.Attribute("type")?.Value ?? "sha1",
                checksum.Value.Trim()));
        }

        // OrderByDescending is stable, so when two packages share a version the one earlier in the
        // document is returned.
        return packages.Count == 0
            ? null
            : packages.OrderByDescending(package => package.Version).First();
    }

    private static HashSet<string> GetStableChannelIds(XDocument document)
    {
        return document.Descendants()
            .Where(element => element.Name.LocalName == "channel" &&
                              string.Equals(element.Value.Trim(), "stable", StringComparison.OrdinalIgnoreCase))
            .Select(element => element.Attribute("id")?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    private static IEnumerable<XElement> GetStablePlatformToolsPackages(
        XDocument document,
        IReadOnlySet<string> stableChannelIds)
    {
        return document.Descendants()
            .Where(element =>
            {
                if (element.Name.LocalName != "remotePackage" ||
                    !string.Equals(
                        element.Attribute("path")?.Value,
                        "platform-tools",
                        StringComparison.Ordinal) ||
                    string.Equals(
                        element.Attribute("obsolete")?.Value,
                        "true",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var channelId = element.Elements()
                    .FirstOrDefault(child => child.Name.LocalName == "channelRef")
                    ?.Attribute("ref")?.Value;
                return !string.IsNullOrWhiteSpace(channelId) &&
                    stableChannelIds.Contains(channelId);
            });
    }

    /// <summary>
    /// Any value other than Windows or MacOs, including an undefined enum value, maps to "linux".
    /// </summary>
    private static string GetHostOs(PlatformToolsHost host)
    {
        return host switch
        {
            PlatformToolsHost.Windows => "windows",
            PlatformToolsHost.MacOs => "macosx",
            _ => "linux"
        };
    }

    /// <summary>
    /// Returns false with value 0 when the child element is missing or its text is not an int;
    /// surrounding whitespace is accepted.
    /// </summary>
    private static bool TryReadPart(XElement revision, string name, out int value)
    {
        return int.TryParse(
            revision.Elements()
                .FirstOrDefault(element => element.Name.LocalName == name)
                ?.Value,
            out value);
    }
}
