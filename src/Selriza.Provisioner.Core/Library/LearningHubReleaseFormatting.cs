/*
 * Turns a release into a display label: the build version, or the APK file name when the version
 * is "current".
 */
using System;
using System.Linq;

namespace Selriza.Provisioner.Core.Library;

public static class LearningHubReleaseFormatting
{
    public static string GetDisplayVersionLabel(this LearningHubRelease release)
    {
        if (!string.Equals(release.Build.Version, "current", StringComparison.OrdinalIgnoreCase))
        {
            return $"Version {release.Build.Version}";
        }

        // Takes the APK path's last segment after normalizing backslashes, so "builds\app.apk"
        // gives "app.apk".
        string? apkFileName = release.Files
            .FirstOrDefault(file => string.Equals(file.FileKind, "apk", StringComparison.OrdinalIgnoreCase))
            ?.RelativePath
            ?.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();

        // Falls back when there is no APK file or its path is empty.
        return !string.IsNullOrWhiteSpace(apkFileName)
            ? apkFileName
            : $"Version {release.Build.Version}";
    }
}
