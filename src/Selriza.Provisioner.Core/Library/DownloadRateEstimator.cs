/*
 * Turns a stream of cumulative byte counts and timestamps into two rates: an exponentially
 * smoothed current rate and a windowed average used for the ETA. AddSample is the only way in. The
 * first sample, or a byte count lower than the last one, restarts all state, and Reset sets both
 * rates back to zero.
 */
namespace Selriza.Provisioner.Core.Library;

/// <summary>
/// Keeps the visible transfer rate responsive to the newest throughput while
/// using a bounded rolling average for the ETA. That avoids two poor extremes:
/// a pure cumulative mean hides current congestion, and a pure latest-sample rate
/// makes the remaining time oscillate whenever a buffered chunk lands.
/// </summary>
public sealed class DownloadRateEstimator
{
    private static readonly TimeSpan MinimumSampleInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan MinimumEtaHistory = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EtaHistoryWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Each accepted sample gives new = old × 0.65 + point × 0.35. For example, an old rate of 1000
    /// B/s and a point of 2000 B/s give 1350 B/s.
    /// </summary>
    private const double CurrentRateSampleWeight = 0.35;
    private readonly Queue<Sample> _etaSamples = [];
    private DateTimeOffset? _lastSampleAt;
    private long _lastSampleBytes;

    public double CurrentBytesPerSecond { get; private set; }
    public double EtaBytesPerSecond { get; private set; }

    public void AddSample(long completedBytes, DateTimeOffset sampledAt)
    {
        // A byte count that drops, such as when a download restarts, clears all history. This
        // sample becomes the new baseline and both rates read zero until later samples arrive.
        if (_lastSampleAt is null || completedBytes < _lastSampleBytes)
        {
            Reset();
            Start(completedBytes, sampledAt);
            return;
        }

        var elapsed = sampledAt - _lastSampleAt.Value;
        var deltaBytes = completedBytes - _lastSampleBytes;
        // Samples closer than 250 ms to the last one, or with no new bytes, are dropped without
        // moving the baseline. The next accepted sample then covers the whole gap.
        if (elapsed < MinimumSampleInterval || deltaBytes <= 0)
        {
            return;
        }

        var point = deltaBytes / elapsed.TotalSeconds;
        // Zero means no rate yet, so the first accepted point is taken as-is rather than blended.
        CurrentBytesPerSecond = CurrentBytesPerSecond == 0
            ? point
            : CurrentBytesPerSecond * (1 - CurrentRateSampleWeight) + point * CurrentRateSampleWeight;
        _lastSampleAt = sampledAt;
        _lastSampleBytes = completedBytes;

        _etaSamples.Enqueue(new Sample(sampledAt, completedBytes));
        var minimumKeptAt = sampledAt - EtaHistoryWindow;
        // Samples older than five minutes are dropped, but at least one is always kept so Peek
        // below has an item.
        while (_etaSamples.Count > 1 && _etaSamples.Peek().SampledAt < minimumKeptAt)
        {
            _etaSamples.Dequeue();
        }

        // Let the speed settle before exposing a low-volume ETA estimate.
        var oldest = _etaSamples.Peek();
        var historyElapsed = sampledAt - oldest.SampledAt;
        var historyBytes = completedBytes - oldest.CompletedBytes;
        // The ETA rate updates only once the kept history spans at least five seconds; before that
        // it keeps its previous value. For example, an oldest sample at 0 s with 0 bytes and a
        // current one at 10 s with 5,000,000 bytes give 500,000 B/s.
        if (historyElapsed >= MinimumEtaHistory && historyBytes > 0)
        {
            EtaBytesPerSecond = historyBytes / historyElapsed.TotalSeconds;
        }
    }

    public void Reset()
    {
        _lastSampleAt = null;
        _lastSampleBytes = 0;
        _etaSamples.Clear();
        CurrentBytesPerSecond = 0;
        EtaBytesPerSecond = 0;
    }

    private void Start(long completedBytes, DateTimeOffset sampledAt)
    {
        _lastSampleAt = sampledAt;
        _lastSampleBytes = completedBytes;
        _etaSamples.Enqueue(new Sample(sampledAt, completedBytes));
    }

    private sealed record Sample(DateTimeOffset SampledAt, long CompletedBytes);
}
