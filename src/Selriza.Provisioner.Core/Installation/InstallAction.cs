/*
 * Describes one install plan step: its kind, an optional file path, its size in bytes and a
 * message.
 */
namespace Selriza.Provisioner.Core.Installation;

public sealed record InstallAction(
    InstallActionKind Kind,
    string? RelativePath,
    long SizeBytes,
    string Message);
