/*
 * Checks a headset over adb before an app's content is provisioned to it. It reads the model and
 * SDK level, checks whether the app's package is installed and whether its content root exists,
 * and reads free space and battery state. If asked, it also writes, reads, renames and deletes a
 * probe file under that root. Each check is one adb shell call through the shared runner, with a
 * 20-second timeout (30 seconds for the probe). The getprop reads and the root check go through
 * EnsureSuccess. Other failed checks become warning strings or null fields in the returned
 * HeadsetPreflightResult.
 */
using Selriza.Provisioner.Core.Manifest;

namespace Selriza.Provisioner.Core.Adb;

public sealed class AdbHeadsetPreflight
{
    private readonly AdbCommandRunner _adb;

    public AdbHeadsetPreflight(AdbCommandRunner adb)
    {
        _adb = adb;
    }

    public async Task<HeadsetPreflightResult> RunAsync(
        string serial,
        AppDefinition app,
        bool writeProbe,
        CancellationToken cancellationToken = default)
    {
        List<string> warnings = new();

        string model = await GetShellValueAsync(
            serial,
            "getprop ro.product.model",
            cancellationToken);

        string sdk = await GetShellValueAsync(
            serial,
            "getprop ro.build.version.sdk",
            cancellationToken);

        AdbCommandResult pmResult = await _adb.RunForDeviceAsync(
            serial,
            $"shell pm path {ShellQuote(app.PackageId)}",
            TimeSpan.FromSeconds(20),
            cancellationToken);

        // pm path prints lines starting with "package:" for an installed package, so a zero exit
        // code alone is not taken as proof.
        bool packageInstalled =
            pmResult.ExitCode == 0 &&
            pmResult.StandardOutput.Contains("package:", StringComparison.OrdinalIgnoreCase);

        if (!packageInstalled)
        {
            warnings.Add("Package is not installed: " + app.PackageId);
        }

        // The root is quoted once and reused in the existence test, both df calls and the probe's
        // mkdir.
        string root = ShellQuote(app.AndroidContentRoot);

        AdbCommandResult rootResult = await _adb.RunForDeviceAsync(
            serial,
            $"shell \"if [ -d {root} ]; then echo exists; else echo missing; fi\"",
            TimeSpan.FromSeconds(20),
            cancellationToken);

        rootResult.EnsureSuccess("shell root check");

        bool rootExists =
            rootResult.StandardOutput.Contains("exists", StringComparison.OrdinalIgnoreCase);

        if (!rootExists)
        {
            warnings.Add(
                "Content root does not exist yet: " + app.AndroidContentRoot);
        }

        AdbCommandResult dfResult = await _adb.RunForDeviceAsync(
            serial,
            $"shell df -h {root}",
            TimeSpan.FromSeconds(20),
            cancellationToken);

        // The human-readable df text is kept only for display; on failure its stderr is shown
        // instead.
        string freeSpace = dfResult.ExitCode == 0
            ? dfResult.StandardOutput.Trim()
            : dfResult.StandardError.Trim();

        AdbCommandResult dfKResult = await _adb.RunForDeviceAsync(
            serial,
            $"shell df -k {root}",
            TimeSpan.FromSeconds(20),
            cancellationToken);

        // A second df in kilobytes gives a number to parse; it stays null when df fails or its
        // output cannot be parsed.
        long? availableBytes = dfKResult.ExitCode == 0
            ? ParseAvailableBytes(dfKResult.StandardOutput)
            : null;

        AdbCommandResult batteryResult = await _adb.RunForDeviceAsync(
            serial,
            "shell dumpsys battery",
            TimeSpan.FromSeconds(20),
            cancellationToken);

        (int? batteryLevel, bool? isCharging) = batteryResult.ExitCode == 0
            ? ParseBattery(batteryResult.StandardOutput)
            : (null, null);

        // Warns only when every value is known: level 14 with charging false warns, while level
        // 15, or an unknown charging state, does not.
        if (batteryLevel.HasValue && batteryLevel.Value < 15 && isCharging == false)
        {
            warnings.Add(
                $"Headset battery is low ({batteryLevel}%) and it is not charging.");
        }

        bool writeProbeSucceeded = false;

        if (writeProbe)
        {
            // The GUID in "N" format gives a fresh name that won't clash with existing files, and
            // TrimEnd avoids a double slash after the root.
            string remotePath =
                $"{app.AndroidContentRoot.TrimEnd('/')}/.selriza-probe-{Guid.NewGuid():N}.txt";

            // The steps are chained with && so the chain stops at the first failure; cat echoes
            // "probe" back, so seeing it on stdout shows the write and read worked, then mv checks
            // renaming and rm removes the file.
            AdbCommandResult probeResult = await _adb.RunForDeviceAsync(
                serial,
                $"shell \"mkdir -p {root} && echo probe > {ShellQuote(remotePath)} && cat {ShellQuote(remotePath)} && mv {ShellQuote(remotePath)} {ShellQuote(remotePath + ".renamed")} && rm {ShellQuote(remotePath + ".renamed")}\"",
                TimeSpan.FromSeconds(30),
                cancellationToken);

            writeProbeSucceeded =
                probeResult.ExitCode == 0 &&
                probeResult.StandardOutput.Contains("probe", StringComparison.OrdinalIgnoreCase);

            if (!writeProbeSucceeded)
            {
                warnings.Add(
                    "Write probe failed for " +
                    app.AndroidContentRoot +
                    ": " +
                    probeResult.StandardError.Trim());
            }
        }

        return new HeadsetPreflightResult(
            Serial: serial,
            Model: model,
            AndroidSdk: sdk,
            PackageInstalled: packageInstalled,
            ContentRootExists: rootExists,
            WriteProbePassed: writeProbeSucceeded,
            FreeSpace: freeSpace,
            Warnings: warnings)
        {
            AvailableBytes = availableBytes,
            BatteryLevel = batteryLevel,
            IsCharging = isCharging
        };
    }

    /// <summary>
    /// Takes the last non-empty line of df -k output and reads its fourth column as kilobytes, e.g.
    /// "/dev/fuse 1000 400 600 40% /sdcard" gives 600 * 1024 = 614400. If only the header line is
    /// present, "Available" fails to parse and the result is null; checked makes an overflow throw
    /// rather than wrap.
    /// </summary>
    internal static long? ParseAvailableBytes(string output)
    {
        string? lastLine = output
            .Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();
        string[]? columns = lastLine?.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return columns is { Length: >= 4 } && long.TryParse(columns[3], out long availableKilobytes)
            ? checked(availableKilobytes * 1024)
            : null;
    }

    /// <summary>
    /// Reads "key: value" lines from dumpsys battery; the level is returned as parsed, and charging
    /// is derived from the power and status lines.
    /// </summary>
    internal static (int? Level, bool? Charging) ParseBattery(string output)
    {
        int? level = null;
        bool? poweredExternalMode = null;
        bool poweredExternal = false;
        int? status = null;
        foreach (string line in output.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines without a colon are skipped; splitting at the first colon keeps any later
            // colons in the value.
            int separator = line.IndexOf(':');
            if (separator < 0)
            {
                continue;
            }
            string key = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim();
            if (string.Equals(key, "level", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int parsedLevel))
            {
                level = parsedLevel;
            }
            else if (key.EndsWith("powered", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out bool powered))
            {
                poweredExternalMode = true;
                // Any key ending in "powered" counts, and |= makes one true source win regardless
                // of line order.
                poweredExternal |= powered;
            }
            else if (string.Equals(key, "status", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int parsedStatus))
            {
                status = parsedStatus;
            }
        }
        // Charging is known once a powered line or a status was parsed: e.g. "USB powered: true"
        // with "status: 3" gives true, and with no such lines the result is null.
        bool? charging = poweredExternalMode is true || status.HasValue ? poweredExternal || status is 2 or 5 : null;
        return (level, charging);
    }

    private async Task<string> GetShellValueAsync(
        string serial,
        string command,
        CancellationToken cancellationToken)
    {
        AdbCommandResult result = await _adb.RunForDeviceAsync(
            serial,
            "shell " + command,
            TimeSpan.FromSeconds(20),
            cancellationToken);

        // getprop output is required, so a failed read is passed to EnsureSuccess under the
        // command's text.
        result.EnsureSuccess("shell " + command);

        return result.StandardOutput.Trim();
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), e.g. it's becomes 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value)
    {
        return "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }
}
