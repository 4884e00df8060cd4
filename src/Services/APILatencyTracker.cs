namespace TalkExplorer.Services;

/// <summary>Round-trip times of the API requests, for the Dev Tools latency line.</summary>
public class APILatencyTracker
{
    private static readonly Lazy<APILatencyTracker> _instance = new(() => new APILatencyTracker());
    public static APILatencyTracker Shared => _instance.Value;

    private readonly List<long> _samples = new();

    private APILatencyTracker() { }

    public void Record(long ms)
    {
        lock (_samples) _samples.Add(ms);
    }

    public (int total, long avg, long min, long max) Stats
    {
        get
        {
            lock (_samples)
                return _samples.Count == 0 ? (0, 0, 0, 0)
                    : (_samples.Count, (long)_samples.Average(), _samples.Min(), _samples.Max());
        }
    }

    public void Clear()
    {
        lock (_samples) _samples.Clear();
    }
}
