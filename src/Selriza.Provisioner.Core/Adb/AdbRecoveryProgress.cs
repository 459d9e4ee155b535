namespace Selriza.Provisioner.Core.Adb;

/// <summary>Describes the progress of one recovery step.</summary>
public sealed record AdbRecoveryProgress(
    string Stage,
    string Message,
    int Attempt = 0,
    int MaximumAttempts = 0);
