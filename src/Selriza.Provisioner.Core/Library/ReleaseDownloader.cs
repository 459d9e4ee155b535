/*
 * Downloads a set of listed files into a cache directory and checks the files already there
 * against each entry's size and hash or fingerprint. DownloadAsync sorts the files by relative
 * path and checks each destination with CheckFileAsync. Any file that is missing or different is
 * written to a ".partial" sibling, either as one stream or as parallel byte ranges depending on
 * its size. The partial file is checked again and only then moved over the destination. Progress
 * counts bytes across the whole selection, and ranged downloads also report a diagnostic for each
 * chunk attempt.
 */
using System.Diagnostics;
using Selriza.Provisioner.Core.Manifest;
using Selriza.Provisioner.Core.Verification;

namespace Selriza.Provisioner.Core.Library;

public sealed class ReleaseDownloader
{
    /// <summary>
    /// Used both as the FileStream buffer and as the read buffer in single-stream downloads, so
    /// each transfer holds 1 MiB at a time.
    /// </summary>
    private const int BufferBytes = 1024 * 1024;
    private readonly HttpClient _httpClient;
    private readonly ReleaseDownloaderOptions _options;

    public ReleaseDownloader(HttpClient? httpClient = null, ReleaseDownloaderOptions? options = null)
    {
        // The six-hour client is created only when the caller supplies none; a supplied client
        // keeps its own timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromHours(6) };
        _options = options ?? new();
        // Bad options throw here, before any download starts.
        ValidateOptions(_options);
    }

    public async Task DownloadAsync(
        IEnumerable<LearningHubFile> files,
        string cacheRoot,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        IProgress<DownloadDiagnostic>? diagnostics = null)
    {
        // Ordinal ordering gives the same file order on every run, and ToArray lets Sum and the
        // loop share a single enumeration of the input.
        var selection = files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray();
        // The total includes files that are already cached, so progress counts them as done bytes.
        var totalBytes = selection.Sum(file => file.SizeBytes);
        var completedBytes = 0L;

        for (var index = 0; index < selection.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = selection[index];
            var destination = GetDestination(cacheRoot, file.RelativePath);
            var check = await CheckFileAsync(file, destination, cancellationToken);
            if (check.Status == CacheFileStatus.Verified)
            {
                completedBytes += file.SizeBytes;
                progress?.Report(new("Verified", file.RelativePath, index + 1, selection.Length, completedBytes, totalBytes));
                continue;
            }

            // The destination is built under the full root path, so it always has a parent
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = destination + ".partial";
            // A leftover partial file from an interrupted run must go, because both download paths
            // open the temporary file with FileMode.CreateNew, which throws if it exists.
            if (File.Exists(temporary)) File.Delete(temporary);
            // While a file downloads, the count reported is index, the number of files already
            // finished.
            progress?.Report(new("Downloading", file.RelativePath, index, selection.Length, completedBytes, totalBytes));
            // A file at or above the threshold goes ranged. For example, with a 100 MiB threshold,
            // a file of exactly 100 MiB is split into chunks.
            if (file.SizeBytes >= _options.ParallelRangeThresholdBytes)
                await DownloadRangesAsync(file, temporary, completedBytes, totalBytes, index, selection.Length, progress, diagnostics, cancellationToken);
            else
                await DownloadSingleStreamAsync(file, temporary, completedBytes, totalBytes, index, selection.Length, progress, cancellationToken);

            // The copy is checked before the move, so a bad download never replaces the
            // destination. When the entry has no hash or fingerprint, only the size is compared.
            var downloaded = await CheckFileAsync(file, temporary, cancellationToken);
            if (downloaded.Status != CacheFileStatus.Verified)
            {
                File.Delete(temporary);
                throw new IOException($"The downloaded copy of {file.RelativePath} did not match Learning Hub.");
            }

            // Overwrite replaces a destination that was found Different.
            File.Move(temporary, destination, overwrite: true);
            completedBytes += file.SizeBytes;
            progress?.Report(new("Verified", file.RelativePath, index + 1, selection.Length, completedBytes, totalBytes));
        }
    }

    private async Task DownloadSingleStreamAsync(
        LearningHubFile file,
        string destination,
        long completedBytes,
        long totalBytes,
        int fileIndex,
        int fileCount,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk in
        // buffer-sized reads instead of being buffered whole.
        using var response = await _httpClient.GetAsync(file.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Could not download {file.RelativePath} ({(int)response.StatusCode}).");

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferBytes,
            FileOptions.Asynchronous);
        var buffer = new byte[BufferBytes];
        var fileBytes = 0L;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            fileBytes += read;
            // Each report adds this file's bytes so far to the bytes of the earlier files, so the
            // count grows across the whole selection.
            progress?.Report(new("Downloading", file.RelativePath, fileIndex, fileCount, completedBytes + fileBytes, totalBytes));
        }
    }

    private async Task DownloadRangesAsync(
        LearningHubFile file,
        string destination,
        long completedBytes,
        long totalBytes,
        int fileIndex,
        int fileCount,
        IProgress<DownloadProgress>? progress,
        IProgress<DownloadDiagnostic>? diagnostics,
        CancellationToken cancellationToken)
    {
        await using var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferBytes,
            FileOptions.RandomAccess | FileOptions.Asynchronous);
        // The file gets its final length up front, so chunks can be written at any offset in any
        // order.
        output.SetLength(file.SizeBytes);
        // nextOffset and downloadedBytes are shared by all workers and changed only through
        // Interlocked.
        var nextOffset = 0L;
        var downloadedBytes = 0L;

        // Each worker keeps claiming the next unclaimed chunk until the offsets pass the file end.
        // WhenAll finishes only after every worker stops, so a chunk that fails for good does not
        // stop the other workers.
        await Task.WhenAll(Enumerable.Range(0, _options.ParallelRangeWorkers).Select(async _ =>
        {
            while (true)
            {
                // Interlocked.Add returns the new total, so subtracting one chunk gives the start
                // this worker claimed. For a 10-byte file with 4-byte chunks, the starts are 0, 4
                // and 8, and a claim of 12 returns.
                var start = Interlocked.Add(ref nextOffset, _options.RangeChunkBytes) - _options.RangeChunkBytes;
                if (start >= file.SizeBytes) return;
                // The end is inclusive, as the Range header expects. The last chunk above is bytes
                // 8 to 9, capped by the file size minus one.
                var end = Math.Min(file.SizeBytes - 1, start + _options.RangeChunkBytes - 1);
                var bytes = await DownloadRangeWithRetriesAsync(file, start, end, diagnostics, cancellationToken);
                // The whole chunk is held in memory before it is written, so each worker needs
                // about RangeChunkBytes of memory.
                await RandomAccess.WriteAsync(output.SafeFileHandle, bytes, start, cancellationToken);
                // Workers report at the same time, so reports can arrive out of order even though
                // each total is correct when taken.
                var transferred = Interlocked.Add(ref downloadedBytes, bytes.Length);
                progress?.Report(new("Downloading", file.RelativePath, fileIndex, fileCount, completedBytes + transferred, totalBytes));
            }
        }));
    }

    private async Task<byte[]> DownloadRangeWithRetriesAsync(
        LearningHubFile file,
        long start,
        long end,
        IProgress<DownloadDiagnostic>? diagnostics,
        CancellationToken cancellationToken)
    {
        // Attempt starts at zero, so up to SlowRangeRetryAttempts + 1 requests are made. With 3
        // retries, that is 4 attempts.
        for (var attempt = 0; ; attempt++)
        {
            var stopwatch = Stopwatch.StartNew();
            // These stay null or zero when the request fails before a response or body arrives,
            // and the diagnostic shows that.
            int? statusCode = null;
            string? requestId = null;
            long transferred = 0;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, file.DownloadUrl);
                request.Headers.Range = new(start, end);
                // The linked token fires on caller cancellation or on the per-attempt timeout, and
                // it covers both the headers and the full body read.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(_options.SlowRangeAttemptTimeout);
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                statusCode = (int)response.StatusCode;
                requestId = GetOriginRequestId(response);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {statusCode} for bytes {start}-{end}.", null, response.StatusCode);

                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                // The buffer is exactly the inclusive range length, so bytes 0 to 9 give 10 bytes.
                // The chunk size must fit in an int.
                var buffer = new byte[(int)(end - start + 1)];
                for (var offset = 0; offset < buffer.Length;)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(offset), timeout.Token);
                    // A stream that ends early throws IOException, which the filter below retries.
                    if (read == 0) throw new IOException($"Connection ended while reading bytes {start}-{end}.");
                    offset += read;
                    // Keeps the partial count for the failure diagnostic.
                    transferred = offset;
                }

                ReportDiagnostic(diagnostics, file.RelativePath, start, end, attempt + 1, statusCode, stopwatch.Elapsed, transferred, "ok", requestId);
                return buffer;
            }
            catch (Exception exception) when (attempt < _options.SlowRangeRetryAttempts &&
                (exception is HttpRequestException or IOException ||
                 exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Reached only for an HttpRequestException, an IOException, or a timeout-driven
                // cancellation, and only while retries remain. Caller cancellation and a failure
                // on the final attempt propagate without a diagnostic. The loop retries at once,
                // with no delay.
                var outcome = exception is OperationCanceledException ? "slow-timeout" : "retry";
                ReportDiagnostic(diagnostics, file.RelativePath, start, end, attempt + 1, statusCode, stopwatch.Elapsed, transferred, outcome, requestId);
            }
        }
    }

    /// <summary>
    /// Reports the status of each cached file without changing anything. Progress bytes grow by
    /// each file's listed size, whatever its status.
    /// </summary>
    public async Task<IReadOnlyList<CacheFileCheck>> CheckAsync(
        IEnumerable<LearningHubFile> files,
        string cacheRoot,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var selection = files.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray();
        var totalBytes = selection.Sum(file => file.SizeBytes);
        var completedBytes = 0L;
        var results = new List<CacheFileCheck>(selection.Length);
        for (var index = 0; index < selection.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = selection[index];
            results.Add(await CheckFileAsync(file, GetDestination(cacheRoot, file.RelativePath), cancellationToken));
            completedBytes += file.SizeBytes;
            progress?.Report(new("Checking", file.RelativePath, index + 1, selection.Length, completedBytes, totalBytes));
        }
        return results;
    }

    /// <summary>
    /// The checks run from cheapest to dearest: existence, then length, then SHA-256, then the
    /// quick fingerprint. A length mismatch returns before any hashing.
    /// </summary>
    private static async Task<CacheFileCheck> CheckFileAsync(LearningHubFile file, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return new(file, CacheFileStatus.Missing);
        if (new FileInfo(path).Length != file.SizeBytes)
            return new(file, CacheFileStatus.Different);
        if (!string.IsNullOrWhiteSpace(file.Sha256))
        {
            var sha256 = await QuickFingerprint.ComputeSha256Async(path, cancellationToken);
            // Hex digests are compared case-insensitively, so upper-case and lower-case values
            // both match.
            return new(file, string.Equals(sha256, file.Sha256, StringComparison.OrdinalIgnoreCase) ? CacheFileStatus.Verified : CacheFileStatus.Different);
        }
        // The quick fingerprint is used only when both the expected value and its verification
        // path are present.
        if (!string.IsNullOrWhiteSpace(file.QuickFingerprint) && !string.IsNullOrWhiteSpace(file.VerificationPath))
        {
            var fingerprint = await QuickFingerprint.ComputeAsync(path, file.VerificationPath, cancellationToken);
            return new(file, string.Equals(fingerprint, file.QuickFingerprint, StringComparison.OrdinalIgnoreCase) ? CacheFileStatus.Verified : CacheFileStatus.Different);
        }
        // With no hash and no fingerprint, a matching size alone counts as Verified.
        return new(file, CacheFileStatus.Verified);
    }

    private static string GetDestination(string root, string relativePath)
    {
        // Relative paths that fail canonicalization are rejected before any file is touched under
        // the cache root.
        var path = ManifestPath.Canonicalize(relativePath);
        if (!path.IsValid)
            throw new InvalidOperationException($"Learning Hub returned an unsafe path: {relativePath}");
        // The root is made absolute, and forward slashes become the platform separator.
        return Path.Combine(Path.GetFullPath(root), path.CanonicalPath.Replace('/', Path.DirectorySeparatorChar));
    }

    private static string? GetOriginRequestId(HttpResponseMessage response)
    {
        // Prefers x-amz-request-id and falls back to x-amz-cf-id; it returns null when neither
        // header is present.
        if (response.Headers.TryGetValues("x-amz-request-id", out var values))
            return values.FirstOrDefault();
        return response.Headers.TryGetValues("x-amz-cf-id", out values) ? values.FirstOrDefault() : null;
    }

    private static void ReportDiagnostic(
        IProgress<DownloadDiagnostic>? diagnostics,
        string relativePath,
        long rangeStart,
        long rangeEnd,
        int attempt,
        int? statusCode,
        TimeSpan duration,
        long bytesTransferred,
        string outcome,
        string? requestId)
    {
        // Throughput is bytes per second, and 0 guards a zero duration. For example, 8,000,000
        // bytes in 2 s gives 4,000,000.
        diagnostics?.Report(new(
            DateTimeOffset.Now,
            relativePath,
            rangeStart,
            rangeEnd,
            attempt,
            statusCode,
            duration,
            bytesTransferred,
            duration.TotalSeconds > 0 ? bytesTransferred / duration.TotalSeconds : 0,
            outcome,
            requestId));
    }

    /// <summary>
    /// SlowRangeRetryAttempts may be zero, meaning a single attempt; every other setting must be
    /// positive.
    /// </summary>
    private static void ValidateOptions(ReleaseDownloaderOptions options)
    {
        if (options.ParallelRangeThresholdBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options.ParallelRangeThresholdBytes));
        if (options.ParallelRangeWorkers <= 0)
            throw new ArgumentOutOfRangeException(nameof(options.ParallelRangeWorkers));
        if (options.RangeChunkBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options.RangeChunkBytes));
        if (options.SlowRangeAttemptTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options.SlowRangeAttemptTimeout));
        if (options.SlowRangeRetryAttempts < 0)
            throw new ArgumentOutOfRangeException(nameof(options.SlowRangeRetryAttempts));
    }
}
