/*
 * A Platform Tools release number (major.minor.micro), read from adb's own version text, from
 * the repository listing or from the settings file, and ordered part by part.
 */
using System.Text.RegularExpressions;

namespace Selriza.Provisioner.Core.Adb;

public readonly record struct PlatformToolsVersion(int Major, int Minor, int Micro)
    : IComparable<PlatformToolsVersion>
{
    /// <summary>
    /// Takes the first dotted number in the text, so "Version 35.0.2-12147458" and "35.0.2" both
    /// read as 35.0.2; a missing micro part reads as 0.
    /// </summary>
    public static bool TryParse(string? text, out PlatformToolsVersion version)
    {
        var match = Regex.Match(text ?? "", @"(\d+)\.(\d+)(?:\.(\d+))?");
        version = match.Success
            ? new PlatformToolsVersion(
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[2].Value),
                match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0)
            : default;
        return match.Success;
    }

    public int CompareTo(PlatformToolsVersion other)
    {
        var major = Major.CompareTo(other.Major);
        if (major != 0)
        {
            return major;
        }

        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Micro.CompareTo(other.Micro);
    }

    public override string ToString() => $"{Major}.{Minor}.{Micro}";
}
