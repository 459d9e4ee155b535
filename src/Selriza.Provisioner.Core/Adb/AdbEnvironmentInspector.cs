/*
 * Collects the adb client version and, on request, details reported by the running server.
 * InspectAsync requires version to succeed and parses its Version line. With includeServer it also
 * runs server-status and parses the executable path, server version and USB backend from its name:
 * value lines, leaving those three null when the command exits nonzero.
 */
using System.Text.RegularExpressions;

namespace Selriza.Provisioner.Core.Adb;

public sealed class AdbEnvironmentInspector
{
    public async Task<AdbEnvironmentInfo> InspectAsync(
        AdbCommandRunner adb,
        bool includeServer,
        CancellationToken cancellationToken = default)
    {
        var version = await adb.RunAsync("version", TimeSpan.FromSeconds(10), cancellationToken);
        version.EnsureSuccess("version");
        // Stdout and stderr are joined so the Version line is found whichever stream carries it.
        var clientVersion = ParseClientVersion(version.StandardOutput + Environment.NewLine + version.StandardError);
        if (!includeServer)
        {
            return new AdbEnvironmentInfo(adb.AdbPath, clientVersion, null, null, null);
        }

        var status = await adb.RunAsync("server-status", TimeSpan.FromSeconds(10), cancellationToken);
        if (status.ExitCode != 0)
        {
            return new AdbEnvironmentInfo(adb.AdbPath, clientVersion, null, null, null);
        }

        var output = status.StandardOutput + Environment.NewLine + status.StandardError;
        return new AdbEnvironmentInfo(
            adb.AdbPath,
            clientVersion,
            ParseProperty(output, "executable_absolute_path"),
            ParseServerVersion(output),
            ParseProperty(output, "usb_backend"));
    }

    internal static PlatformToolsVersion? ParseClientVersion(string output)
    {
        // The whole first line whose trimmed start is Version followed by a space goes to
        // PlatformToolsVersion.TryParse, and a failed parse gives null.
        var versionLine = output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => line.TrimStart().StartsWith("Version ", StringComparison.OrdinalIgnoreCase));
        return PlatformToolsVersion.TryParse(versionLine, out var version) ? version : null;
    }

    internal static PlatformToolsVersion? ParseServerVersion(string output)
        => PlatformToolsVersion.TryParse(ParseProperty(output, "version"), out var version) ? version : null;

    internal static string? ParseProperty(string output, string property)
    {
        // Matches name: value on any line, ignoring case, with optional spaces around the colon; a
        // double-quoted value loses its quotes, so executable_absolute_path: "/tmp/adb" gives
        // /tmp/adb, and the first matching line wins.
        var match = Regex.Match(
            output,
            @"(?im)^\s*" + Regex.Escape(property) + @"\s*:\s*(?:""(?<value>[^""]*)""|(?<value>[^\r\n]+))\s*$",
            RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["value"].Value.Trim() : null;
    }
}
