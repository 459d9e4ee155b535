/*
 * Holds a finished adb command's exit code and output streams, and turns a failed exit into an
 * exception.
 */
namespace Selriza.Provisioner.Core.Adb;

public sealed record AdbCommandResult(
    int ExitCode,
    string StandardOutput,
    string StandardError)
{
    /// <summary>
    /// Any nonzero exit code throws with the command and the trimmed stderr in the message, while
    /// zero returns even when stderr has text.
    /// </summary>
    public void EnsureSuccess(string command)
    {
        if (ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"adb {command} failed with exit code {ExitCode}: " +
                $"{StandardError.Trim()}");
        }
    }
}
