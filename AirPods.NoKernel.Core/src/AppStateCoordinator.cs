/*
 * Throttles and caches refresh work under case-insensitive string keys, and keeps event counts and
 * refresh timings for diagnostics. Each UI refresh request cancels the pending one, so a request
 * runs only if no newer request arrives within the debounce delay. A keyed refresh returns the
 * cached value while it is younger than the caller's interval. Otherwise it runs one refresh per
 * key at a time behind a semaphore and stores the result. Counts and latencies feed Snapshot,
 * which WriteDiagnosticsAsync turns into bucketed JSON files. One lock guards all shared state,
 * and DisposeAsync cancels and awaits the pending UI refresh before disposing the semaphores.
 */
using System.Diagnostics;
using System.Text.Json;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Central throttle and cache for non-critical UI and high-event state work.
/// </summary>
public sealed class AppStateCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Time a UI refresh waits before it runs; the constructor defaults it to 750 ms.
    /// </summary>
    private readonly TimeSpan _uiDebounce;
    /// <summary>
    /// Last value per key with the time it was stored; keys ignore case, so "Battery" and "battery"
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _refreshCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LatencyAccumulator> _latencies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One single-slot semaphore per key, created on first use and kept until dispose, so refreshes
    /// of the same key run one after another.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _refreshGates = new(StringComparer.OrdinalIgnoreCase);
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Guards every dictionary and the pending UI refresh fields; it is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _pendingUiRefreshCts;
    private Task _pendingUiRefresh = Task.CompletedTask;
    /// <summary>
    /// Changed only through Interlocked, outside the lock.
    /// </summary>
    private long _bleEvents;

    public AppStateCoordinator(TimeSpan? uiDebounce = null) => _uiDebounce = uiDebounce ?? TimeSpan.FromMilliseconds(750);

    public void RecordBleEvent() => Interlocked.Increment(ref _bleEvents);

    /// <summary>
    /// Cancels and disposes the previous request's source before linking a new one to the caller's
    /// token, so in a burst only the last request reaches refresh. A superseded request's task
    /// still completes without error, because RunDebouncedAsync swallows the cancellation.
    /// </summary>
    public Task RequestDebouncedUiRefreshAsync(Func<CancellationToken, Task> refresh, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _pendingUiRefreshCts?.Cancel();
            _pendingUiRefreshCts?.Dispose();
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _pendingUiRefreshCts = source;
            _pendingUiRefresh = RunDebouncedAsync(source, refresh);
            return _pendingUiRefresh;
        }
    }

    /// <summary>
    /// Checks the cache before waiting on the key's semaphore and again after getting it, since
    /// another caller may have refreshed the key meanwhile. force skips both checks, and a cached
    /// value of another type than T counts as a miss. With minimumInterval 5 s, a value stored 3 s
    /// ago is returned, but at 6 s refresh runs. If refresh throws, the old entry stays and finally
    /// still releases the semaphore.
    /// </summary>
    public async Task<T> GetOrRefreshAsync<T>(
        string key,
        TimeSpan minimumInterval,
        Func<CancellationToken, Task<T>> refresh,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (!force && _cache.TryGetValue(key, out var entry) && entry.Value is T typed && DateTimeOffset.UtcNow - entry.Timestamp < minimumInterval)
                return typed;
        }

        var refreshGate = GetRefreshGate(key);
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (!force && _cache.TryGetValue(key, out var entry) && entry.Value is T typed && DateTimeOffset.UtcNow - entry.Timestamp < minimumInterval)
                    return typed;
            }

            var stopwatch = Stopwatch.StartNew();
            // Runs outside _gate, so only this key's semaphore is held during the await.
            var value = await refresh(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            RecordRefresh(key, stopwatch.Elapsed);
            // The timestamp is taken after refresh finishes, so the interval counts from
            // completion.
            lock (_gate) _cache[key] = new CacheEntry(value!, DateTimeOffset.UtcNow);
            return value;
        }
        finally
        {
            refreshGate.Release();
        }
    }

    /// <summary>
    /// Removes each exact key and every key that starts with it plus a colon, ignoring case:
    /// "device" removes "device" and "device:left" but not "devices". Matches are copied to an
    /// array first because the dictionary cannot change while its keys are enumerated.
    /// </summary>
    public void Invalidate(params string[] keys)
    {
        lock (_gate)
        {
            foreach (var key in keys)
            foreach (var cacheKey in _cache.Keys.Where(candidate => candidate.Equals(key, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
                _cache.Remove(cacheKey);
        }
    }

    /// <summary>
    /// Events per minute divides by uptime but never by less than one second (1/60 minute): 10
    /// events at 0.2 s uptime give 10 / (1/60) = 600. Average latency is total milliseconds over
    /// count, and the dictionaries are copied so callers get a stable view.
    /// </summary>
    public AppRefreshMetrics Snapshot()
    {
        lock (_gate) return new(
            Interlocked.Read(in _bleEvents),
            Interlocked.Read(in _bleEvents) / Math.Max((DateTimeOffset.UtcNow - _startedAt).TotalMinutes, 1.0 / 60),
            new Dictionary<string, long>(_refreshCounts, StringComparer.OrdinalIgnoreCase),
            _latencies.ToDictionary(item => item.Key, item => item.Value.Count == 0 ? 0 : item.Value.TotalMilliseconds / item.Value.Count, StringComparer.OrdinalIgnoreCase),
            _startedAt,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// One policy check on the refresh-count path decides for both files. Names pass through
    /// SafeToken, and values are written as buckets rather than raw numbers.
    /// </summary>
    public async Task WriteDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        if (!ReleaseDiagnosticsPolicy.ShouldWrite(NoKernelLogPaths.RefreshCounts)) return;

        var snapshot = Snapshot();
        Directory.CreateDirectory(NoKernelLogPaths.Root);
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        await File.WriteAllTextAsync(NoKernelLogPaths.RefreshCounts, JsonSerializer.Serialize(new
        {
            refreshCounts = snapshot.RefreshCounts.Select(item => new { name = ReleaseDiagnosticsPolicy.SafeToken(item.Key, "unknown"), bucket = ReleaseDiagnosticsPolicy.CountBucket(item.Value) }),
            snapshot.StartedAt,
            snapshot.UpdatedAt
        }, options), cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(NoKernelLogPaths.RefreshLatency, JsonSerializer.Serialize(new
        {
            averageLatencyMs = snapshot.AverageLatencyMs.Select(item => new { name = ReleaseDiagnosticsPolicy.SafeToken(item.Key, "unknown"), bucket = ReleaseDiagnosticsPolicy.DurationBucket(item.Value) }),
            snapshot.UpdatedAt
        }, options), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation is swallowed only when it came from this request's own source, which covers
    /// being superseded, dispose and the caller's token; other errors reach whoever awaits the
    /// task. A cancelled run records no metrics.
    /// </summary>
    private async Task RunDebouncedAsync(CancellationTokenSource source, Func<CancellationToken, Task> refresh)
    {
        try
        {
            await Task.Delay(_uiDebounce, source.Token).ConfigureAwait(false);
            var stopwatch = Stopwatch.StartNew();
            await refresh(source.Token).ConfigureAwait(false);
            stopwatch.Stop();
            RecordRefresh("ui", stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Created under _gate, so two callers for a new key always get the same semaphore.
    /// </summary>
    private SemaphoreSlim GetRefreshGate(string key)
    {
        lock (_gate)
        {
            if (!_refreshGates.TryGetValue(key, out var gate))
            {
                gate = new SemaphoreSlim(1, 1);
                _refreshGates[key] = gate;
            }
            return gate;
        }
    }

    private void RecordRefresh(string key, TimeSpan elapsed)
    {
        lock (_gate)
        {
            _refreshCounts[key] = _refreshCounts.GetValueOrDefault(key) + 1;
            // The accumulator is a class and is changed in place; storing it back matters only
            // when it is new.
            var latency = _latencies.GetValueOrDefault(key) ?? new LatencyAccumulator();
            latency.Count++;
            latency.TotalMilliseconds += elapsed.TotalMilliseconds;
            _latencies[key] = latency;
        }
    }

    /// <summary>
    /// Cancelling first ends a pending debounce at once instead of waiting out its delay, and
    /// FlushAsync then awaits it before its source and the semaphores are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate) _pendingUiRefreshCts?.Cancel();
        await FlushAsync().ConfigureAwait(false);
        lock (_gate)
        {
            _pendingUiRefreshCts?.Dispose();
            _pendingUiRefreshCts = null;
            foreach (var gate in _refreshGates.Values) gate.Dispose();
            _refreshGates.Clear();
        }
    }

    /// <summary>
    /// Awaits the latest UI refresh task and ignores cancellation, while other exceptions
    /// propagate. A request made after the task is read is not awaited.
    /// </summary>
    public async Task FlushAsync()
    {
        Task pending;
        lock (_gate) pending = _pendingUiRefresh;
        try { await pending.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private sealed record CacheEntry(object? Value, DateTimeOffset Timestamp);
    private sealed class LatencyAccumulator
    {
        public long Count { get; set; }
        public double TotalMilliseconds { get; set; }
    }
}
