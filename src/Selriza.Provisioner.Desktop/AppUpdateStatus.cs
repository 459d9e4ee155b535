namespace Selriza.Provisioner.Desktop;

/// <summary>
/// Represents the availability of an application update, including the new version, error information, and whether a
/// previous update attempt failed.
/// </summary>
/// <remarks>Use this record to communicate update status between services and UI components. All properties are
/// immutable, making the record suitable for use in asynchronous workflows and event notifications where update state
/// should not change after creation.</remarks>
/// <param name="UpdateAvailable">true if a new application update is available for download; otherwise, false.</param>
/// <param name="Version">The version number of the available update, or null if no update is available.</param>
/// <param name="Error">An error message describing why the update check failed, or null if the check succeeded.</param>
/// <param name="PreviousAttemptFailed">true if the previous attempt to install an update failed; otherwise, false.</param>
public sealed record AppUpdateStatus(
    bool UpdateAvailable,
    string? Version,
    string? Error,
    bool PreviousAttemptFailed = false);
