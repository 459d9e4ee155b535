/*
 * Runs the adb executable as a child process and turns each run into an exit code plus captured
 * output. Every command goes through RunAsync, which first awaits the optional ensure-server
 * callback and then runs once through RunOnceAsync. It may then call the optional recover-server
 * callback and retry exactly once: when the run timed out on a host-only query, or when it failed
 * with text that looks like a lost server connection. A positive server port is put in front of
 * every argument string as -P, so one instance talks to one server.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Selriza.Provisioner.Core.Adb;

public sealed class AdbCommandRunner
{
    /// <summary>
    /// Either the caller-given path or the result of FindAdbPath, which may be the bare name adb
    /// that the operating system resolves when the process starts.
    /// </summary>
    private readonly string _adbPath;
    /// <summary>
    /// Null, zero or a negative value means BuildArguments adds no -P prefix.
    /// </summary>
    private readonly int? _serverPort;
    /// <summary>
    /// Called with a failure description before the single retry; when it is null, RunAsync never
    /// recovers or retries.
    /// </summary>
    private readonly Func<string, CancellationToken, Task>? _recoverServerAsync;
    /// <summary>
    /// Awaited once before the first attempt only; retries call RunOnceAsync directly and skip it.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _ensureServerAsync;

    public AdbCommandRunner(
        string? adbPath = null,
        int? serverPort = null,
        Func<string, CancellationToken, Task>? recoverServerAsync = null,
        Func<CancellationToken, Task>? ensureServerAsync = null)
    {
        _adbPath = adbPath ?? FindAdbPath();
        _serverPort = serverPort;
        _recoverServerAsync = recoverServerAsync;
        _ensureServerAsync = ensureServerAsync;
    }

    public string AdbPath => _adbPath;
    public int? ServerPort => _serverPort;

    public async Task<IReadOnlyList<AdbDevice>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        // The 20-second limit turns a hung server into a TimeoutException, which RunAsync can
        // recover from because devices -l counts as a safe host query.
        var result = await RunAsync("devices -l", TimeSpan.FromSeconds(20), cancellationToken);
        result.EnsureSuccess("devices -l");
        // Skip(1) drops the first non-empty line, the header adb prints; each later line becomes a
        // device, and lines with fewer than two fields come back null and are filtered out.
        return result.StandardOutput
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1)
            .Select(ParseDevice)
            .Where(device => device is not null)
            .Cast<AdbDevice>()
            .ToArray();
    }

    public Task<AdbCommandResult> RunForDeviceAsync(
        string serial,
        string arguments,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RunAsync($"-s {Quote(serial)} {arguments}", timeout, cancellationToken);

    public async Task<AdbCommandResult> RunAsync(
        string arguments,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (_ensureServerAsync is not null)
        {
            await _ensureServerAsync(cancellationToken);
        }

        AdbCommandResult result;

        try
        {
            result = await RunOnceAsync(arguments, timeout, cancellationToken);
        }
        catch (TimeoutException) when (_recoverServerAsync is not null && IsSafeHostQuery(arguments))
        {
            // Only timeouts of devices, devices -l and server-status reach here; any other
            // command's TimeoutException propagates without a retry, and the retry's own outcome,
            // including a second timeout, goes straight back to the caller.
            await _recoverServerAsync(
                $"ADB did not answer the host query within {timeout}.",
                cancellationToken);

            return await RunOnceAsync(arguments, timeout, cancellationToken);
        }

        // A success, a missing callback, or a failure whose text matches no connection indicator
        // returns the first result unchanged; only a recognised lost-server failure gets one
        // recovery and one retry.
        if (_recoverServerAsync is null || result.ExitCode == 0 || !IsServerConnectionFailure(result))
        {
            return result;
        }

        await _recoverServerAsync(FormatFailure(result), cancellationToken);
        return await RunOnceAsync(arguments, timeout, cancellationToken);
    }

    /// <summary>
    /// Only nonzero exits count, and the test is a case-insensitive substring search over stdout
    /// and stderr joined by a space; for example, exit code 1 with stderr error: protocol fault (no
    /// status) matches.
    /// </summary>
    internal static bool IsServerConnectionFailure(AdbCommandResult result)
    {
        if (result.ExitCode == 0)
        {
            return false;
        }

        var text = FormatFailure(result);
        string[] indicators =
        {
            "cannot connect to daemon",
            "daemon still not running",
            "failed to start daemon",
            "cannot connect to 127.0.0.1",
            "cannot connect to localhost",
            "could not connect to adb server",
            "protocol fault",
            "10060",
            "10061"
        };

        return indicators.Any(indicator => text.Contains(indicator, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For serverPort 5041 and arguments devices -l the result is -P 5041 devices -l.
    /// </summary>
    internal static string BuildArguments(string arguments, int? serverPort)
        => serverPort is > 0
            ? $"-P {serverPort.Value} {arguments}"
            : arguments;

    /// <summary>
    /// Compares the whole argument string, ignoring case, so devices -l matches but -s "x" devices
    /// does not.
    /// </summary>
    private static bool IsSafeHostQuery(string arguments)
        => arguments.Equals("devices", StringComparison.OrdinalIgnoreCase)
           || arguments.Equals("devices -l", StringComparison.OrdinalIgnoreCase)
           || arguments.Equals("server-status", StringComparison.OrdinalIgnoreCase);

    private async Task<AdbCommandResult> RunOnceAsync(
        string arguments,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        // With no timeout, neither source is created and only the caller's token can stop the
        // wait; otherwise the linked token fires on either the caller's cancellation or the timer.
        using var timeoutSource = timeout is null ? null : new CancellationTokenSource(timeout.Value);
        using var linkedSource = timeoutSource is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        var effectiveToken = linkedSource?.Token ?? cancellationToken;
        var startInfo = new ProcessStartInfo
        {
            FileName = _adbPath,
            Arguments = BuildArguments(arguments, _serverPort),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        };

        using var process = new Process { StartInfo = startInfo };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Both streams are drained through events so that neither redirected pipe can fill up and
        // block adb while the code waits for exit.
        process.OutputDataReceived += (_, eventArgs) =>
        {
            if (eventArgs.Data is not null)
            {
                stdout.AppendLine(eventArgs.Data);
            }
        };
        process.ErrorDataReceived += (_, eventArgs) =>
        {
            if (eventArgs.Data is not null)
            {
                stderr.AppendLine(eventArgs.Data);
            }
        };

        // BeginOutputReadLine and BeginErrorReadLine must follow Start; the handlers then append
        // each line, with a newline, on background threads.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(effectiveToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reaching this branch means the linked token fired while the caller's token did not,
            // so the timer expired; the process tree is killed and the cancellation becomes the
            // TimeoutException that RunAsync filters on.
            TryKill(process);
            throw new TimeoutException($"ADB command timed out after {timeout}: {arguments}");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also kills the process tree and then rethrows the original
            // OperationCanceledException.
            TryKill(process);
            throw;
        }

        return new AdbCommandResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// When both streams are blank the result is an empty string, which matches no connection
    /// indicator.
    /// </summary>
    private static string FormatFailure(AdbCommandResult result)
        => string.Join(
                " ",
                new[] { result.StandardOutput, result.StandardError }.Where(value => !string.IsNullOrWhiteSpace(value)))
            .Trim();

    /// <summary>
    /// Kills adb and any children it started; exceptions are swallowed so that the caller's timeout
    /// or cancellation exception is the one that surfaces.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The process has already exited or cannot be killed by this account.
        }
    }

    /// <summary>
    /// Checks candidates in order: the SELRIZA_ADB variable, platform-tools beside the app,
    /// operating-system-specific folders, and then the bare name adb, which is returned without a
    /// file check.
    /// </summary>
    public static string FindAdbPath()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var candidates = new List<string?>
        {
            Environment.GetEnvironmentVariable("SELRIZA_ADB"),
            Path.Combine(
                baseDirectory,
                "platform-tools",
                OperatingSystem.IsWindows() ? "adb.exe" : "adb")
        };

        if (OperatingSystem.IsWindows())
        {
            candidates.Add(@"C:\platform-tools\adb.exe");
        }
        else if (OperatingSystem.IsMacOS())
        {
            candidates.Add(Path.GetFullPath(
                Path.Combine(baseDirectory, "..", "Resources", "platform-tools", "adb")));

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                candidates.Add(Path.Combine(
                    userProfile,
                    "Library",
                    "Android",
                    "sdk",
                    "platform-tools",
                    "adb"));
            }

            candidates.Add("/opt/homebrew/bin/adb");
            candidates.Add("/usr/local/bin/adb");
        }

        candidates.Add("adb");

        // Null or blank entries, such as an unset SELRIZA_ADB, are skipped before the existence
        // check.
        foreach (var candidate in candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate))!)
        {
            if (candidate == "adb" || File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new FileNotFoundException("ADB was not found. Install Android platform-tools or set SELRIZA_ADB.");
    }

    /// <summary>
    /// Adds outer double quotes and puts a backslash before each inner double quote, so a"b becomes
    /// "a\"b"; all other characters pass through unchanged.
    /// </summary>
    public static string Quote(string value)
        => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// The line emulator-5554 device product:x model:y yields serial emulator-5554, state device,
    /// and the rest as product:x model:y joined by single spaces.
    /// </summary>
    private static AdbDevice? ParseDevice(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return null;
        }

        return new AdbDevice(parts[0], parts[1], string.Join(' ', parts.Skip(2)));
    }
}
