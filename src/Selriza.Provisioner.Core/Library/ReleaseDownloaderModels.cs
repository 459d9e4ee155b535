/*
 * Defines data records only, with no behavior: options with defaults that callers override through
 * object initializers or `with` copies, one diagnostic entry per request or range, and a pairing
 * of a cached file with its status.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Selriza.Provisioner.Core.Library;

public sealed record ReleaseDownloaderOptions
{
    /// <summary>
    /// Minimum file size to use for HTTP <see href="https://www.rfc-editor.org/rfc/rfc9110#section-14.2">range</see> downloads.
    /// </summary>
    public long ParallelRangeThresholdBytes { get; init; } = 16L * 1024 * 1024;

    public int ParallelRangeWorkers { get; init; } = 4;
    /// <summary>
    /// The default chunk is 8 * 1024 * 1024 = 8,388,608 bytes (8 MiB), half the default 16 MiB
    /// range threshold.
    /// </summary>
    public int RangeChunkBytes { get; init; } = 8 * 1024 * 1024;
    public TimeSpan SlowRangeAttemptTimeout { get; init; } = TimeSpan.FromSeconds(4);
    public int SlowRangeRetryAttempts { get; init; } = 2;
}

/// <summary>Structured per-request / per-range telemetry.</summary>
public sealed record DownloadDiagnostic(
    DateTimeOffset OccurredAt,
    string RelativePath,
    long RangeStart,
    long RangeEnd,
    int Attempt,
    int? StatusCode,
    TimeSpan Duration,
    long BytesTransferred,
    double BytesPerSecond,
    string Outcome,
    string? RequestId);

/// <summary>
/// Counts across the whole selection; RelativePath is null for a report that names no file.
/// </summary>
public sealed record DownloadProgress(
    string Stage,
    string? RelativePath,
    int CompletedFiles,
    int TotalFiles,
    long CompletedBytes,
    long TotalBytes);

/// <summary>
/// Record value equality compares both the file and its status.
/// </summary>
public sealed record CacheFileCheck(LearningHubFile File, CacheFileStatus Status);
