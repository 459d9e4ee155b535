/*
 * Runs a dedicated adb server on port 5041 as a child process for one operation and hands out
 * command runners bound to it. AcquireAsync, under one lifecycle lock, stops any server on the
 * shared port 5037, starts the protected server and polls server-status until it answers. Each
 * runner from CreateRunner calls back into this session: before every command it checks that the
 * server process is still alive, and after a lost-connection failure it restarts the server up to
 * three times. ReleaseAsync or Dispose stops the server, and its output is kept as a capped log
 * for error messages.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Selriza.Provisioner.Core.Adb;

/// <summary>
/// Owns an isolated ADB server for one Selriza operation and recovers it when
/// Windows closes the commands' loopback TCP connection to that server.
/// </summary>
public sealed class AdbDeploymentSession : IDisposable
{
    public const int SharedServerPort = 5037;
    public const int ProtectedServerPort = 5041;

    private readonly string _adbPath;
    private readonly IProgress<AdbRecoveryProgress>? _progress;
    /// <summary>
    /// Serialises acquire, release and recovery; SemaphoreSlim is not reentrant, so code holding it
    /// must not run a command through a runner from CreateRunner, whose callbacks would wait on it
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Cleared on each start and capped by AppendServerLog; it is locked because process events
    /// append to it from other threads.
    /// </summary>
    private readonly StringBuilder _serverLog = new();
    private Process? _serverProcess;
    /// <summary>
    /// Set only when a start passes the readiness probe; until then it holds its default value far
    /// in the past, so the five-second skip in RecoverServerAsync cannot apply before the first
    /// successful start.
    /// </summary>
    private DateTimeOffset _lastSuccessfulStart;
    private bool _isActive;
    private bool _disposed;

    public AdbDeploymentSession(string adbPath, IProgress<AdbRecoveryProgress>? progress = null)
    {
        _adbPath = adbPath;
        _progress = progress;
    }

    public bool IsActive => _isActive;
    public string AdbPath => _adbPath;
    public int ServerPort => ProtectedServerPort;

    /// <summary>
    /// Passing the session's recovery and ensure callbacks makes these runners self-healing;
    /// runners built inside this class with only the port never trigger recovery.
    /// </summary>
    public AdbCommandRunner CreateRunner()
        => new(
            _adbPath,
            ProtectedServerPort,
            RecoverServerAsync,
            EnsureServerProcessAsync);

    public async Task<AdbCommandRunner> AcquireAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            // A repeated acquire while the server still answers reuses it instead of killing and
            // restarting it.
            if (_isActive && await IsServerReadyAsync(cancellationToken))
            {
                return CreateRunner();
            }

            _progress?.Report(new AdbRecoveryProgress(
                Stage: "Protecting headset connection",
                Message: "Reserving the headset for Selriza Deployment so other Android tools cannot interrupt this update.",
                Attempt: 0,
                MaximumAttempts: 0));

            // Stop any ordinary Android Studio/platform-tools server on the shared port,
            // then run the protected server for the lifetime of this operation.
            await StopProtectedServerAsync();
            await StopSharedServerAsync(cancellationToken);
            await StartProtectedServerAsync(cancellationToken);
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);

            // Set only after every step above succeeds; an exception from starting or from the
            // delay propagates before this line, and the finally block still releases the lock.
            _isActive = true;
            _progress?.Report(new AdbRecoveryProgress(
                Stage: "Headset connection protected",
                Message: "Selriza Deployment now has an isolated ADB connection. Continuing checks.",
                Attempt: 0,
                MaximumAttempts: 0));

            return CreateRunner();
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Takes no cancellation token, so once called it always waits for the lock and completes the
    /// stop.
    /// </summary>
    public async Task ReleaseAsync()
    {
        await _lifecycleLock.WaitAsync();
        try
        {
            await StopProtectedServerAsync();
            _isActive = false;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public string GetRecentServerLog()
    {
        lock (_serverLog)
        {
            return _serverLog.ToString();
        }
    }

    /// <summary>
    /// Unlike ReleaseAsync, it neither waits for the lifecycle lock nor sends kill-server; it kills
    /// the tracked process tree and disposes the lock, after which AcquireAsync and
    /// StartProtectedServerAsync throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopProcess(_serverProcess);
        _serverProcess = null;
        _isActive = false;
        _lifecycleLock.Dispose();
    }

    private async Task RecoverServerAsync(string failure, CancellationToken cancellationToken)
    {
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            // Several commands may fail together during a drop. Avoid stopping a
            // healthy replacement server repeatedly.
            if (DateTimeOffset.UtcNow - _lastSuccessfulStart < TimeSpan.FromSeconds(5) &&
                await IsServerReadyAsync(cancellationToken))
            {
                return;
            }

            // Each attempt stops whatever is left and starts fresh, and a failed attempt waits two
            // seconds before the next; three failures therefore spend four seconds in delays plus
            // up to fifteen seconds of readiness polling per attempt.
            const int maximumAttempts = 3;
            Exception? lastError = null;
            for (var attempt = 1; attempt <= maximumAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _progress?.Report(new AdbRecoveryProgress(
                    Stage: "ADB connection interrupted",
                    Message: $"The protected headset connection stopped responding. Restarting it now ({attempt} of {maximumAttempts}).",
                    Attempt: attempt,
                    MaximumAttempts: maximumAttempts));

                try
                {
                    await StopProtectedServerAsync();
                    await StartProtectedServerAsync(cancellationToken);
                    _isActive = true;
                    _progress?.Report(new AdbRecoveryProgress(
                        Stage: "Headset reconnected",
                        Message: "The protected ADB connection recovered. Resuming the interrupted deployment step.",
                        Attempt: attempt,
                        MaximumAttempts: maximumAttempts));
                    return;
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested)
                {
                    // Cancellation is excluded by the filter, so a cancelled token ends recovery
                    // at once with an OperationCanceledException instead of counting as a failed
                    // attempt.
                    lastError = error;
                    if (attempt < maximumAttempts)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    }
                }
            }

            // After three failures the message carries the caller's original failure text, and the
            // last start error becomes the inner exception.
            throw new IOException(
                $"Selriza could not restart its protected ADB server after {maximumAttempts} attempts. Original failure: {failure}",
                lastError);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// A missing or exited server process is treated like a dropped connection, so the command
    /// waits while RecoverServerAsync restarts it; a live process returns a completed task without
    /// taking the lock.
    /// </summary>
    private Task EnsureServerProcessAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_serverProcess is null || _serverProcess.HasExited)
        {
            return RecoverServerAsync("The protected ADB server process exited unexpectedly.", cancellationToken);
        }

        return Task.CompletedTask;
    }

    private async Task StopSharedServerAsync(CancellationToken cancellationToken)
    {
        // Built without callbacks, so killing the shared server can never start the protected
        // server's recovery.
        var runner = new AdbCommandRunner(_adbPath, SharedServerPort);
        try
        {
            // The result is not inspected, and every exception except caller cancellation is
            // swallowed, so a failing kill-server does not stop acquisition.
            await runner.RunAsync(
                "kill-server",
                TimeSpan.FromSeconds(10),
                cancellationToken);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // Nothing was running on the shared adb port.
        }

        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
    }

    private async Task StartProtectedServerAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_serverLog)
        {
            _serverLog.Clear();
        }

        // nodaemon keeps the server running in the foreground as this child process, so its exit
        // and output are visible here and killing it stops the server; -L makes it listen on the
        // protected port.
        var startInfo = new ProcessStartInfo
        {
            FileName = _adbPath,
            Arguments = $"-L tcp:localhost:{ProtectedServerPort} server nodaemon",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        process.OutputDataReceived += (_, args) => AppendServerLog(args.Data);
        process.ErrorDataReceived += (_, args) => AppendServerLog(args.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Stored before polling because IsServerReadyAsync returns false while _serverProcess is
        // null.
        _serverProcess = process;

        // Polls every 250 milliseconds for up to 15 seconds; each probe has its own two-second
        // limit, so slow probes use up part of the deadline.
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An exit during polling fails at once, with the exit code and the captured log.
            if (process.HasExited)
            {
                throw new IOException(
                    $"The protected ADB server exited with code {process.ExitCode}. {GetRecentServerLog()}");
            }

            if (await IsServerReadyAsync(cancellationToken))
            {
                _lastSuccessfulStart = DateTimeOffset.UtcNow;
                return;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
        }

        // At the deadline the process is killed and forgotten, so a half-started server is never
        // reused.
        StopProcess(process);
        _serverProcess = null;
        throw new IOException(
            "The protected ADB server did not become ready within 15 seconds. " + GetRecentServerLog());
    }

    private async Task<bool> IsServerReadyAsync(CancellationToken cancellationToken)
    {
        if (_serverProcess is null || _serverProcess.HasExited)
        {
            return false;
        }

        try
        {
            // Uses a runner without callbacks because RecoverServerAsync calls this method while
            // holding the lifecycle lock, and a self-healing runner could call RecoverServerAsync
            // again and wait on that lock forever.
            var result = await new AdbCommandRunner(
                _adbPath,
                ProtectedServerPort).RunAsync(
                "server-status",
                TimeSpan.FromSeconds(2),
                cancellationToken);
            return result.ExitCode == 0;
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // Any exception other than caller cancellation, including the two-second
            // TimeoutException, means not ready; caller cancellation propagates.
            return false;
        }
    }

    private async Task StopProtectedServerAsync()
    {
        // The field is cleared before the kill so that EnsureServerProcessAsync and
        // IsServerReadyAsync see no server rather than a disposed process.
        var process = _serverProcess;
        _serverProcess = null;
        StopProcess(process);

        try
        {
            // CancellationToken.None lets this kill-server reach any server still listening on the
            // protected port even after the caller's token is cancelled; with no callbacks it
            // cannot start recovery.
            await new AdbCommandRunner(
                _adbPath,
                ProtectedServerPort).RunAsync(
                "kill-server",
                TimeSpan.FromSeconds(3),
                CancellationToken.None);
        }
        catch
        {
            // The process exit above is our authoritative cleanup path.
        }
    }

    private void AppendServerLog(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        lock (_serverLog)
        {
            // Past 16000 characters only the newest 8000 are kept; at 16050 characters, the first
            // 8050 are removed before the new line is added.
            if (_serverLog.Length > 16000)
            {
                _serverLog.Remove(0, _serverLog.Length - 8000);
            }
            _serverLog.AppendLine(line);
        }
    }

    private static void StopProcess(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                // Waits at most three seconds for the kill to finish; the object is disposed
                // whether or not the process exited or Kill threw.
                process.WaitForExit(3000);
            }
        }
        catch
        {
            // The local adb server may already have exited.
        }
        finally
        {
            process.Dispose();
        }
    }
}
