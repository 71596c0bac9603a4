/*
 * Provides the coordination pieces and settings for a concurrent downloader. AsyncGate is a
 * reusable open/closed signal that async callers can wait on. HostThrottle hands out one semaphore
 * per URL authority to cap simultaneous requests to the same host. SwarmDownloaderOptions holds
 * the tunables and checks their ranges in Validate.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Patcher.Swarm;

internal sealed class AsyncGate
{
    /// <summary>
    /// The gate is open exactly when this source's task has completed; closing swaps in a fresh,
    /// uncompleted source rather than resetting the current one.
    /// </summary>
    private TaskCompletionSource _tcs;

    public AsyncGate(bool open)
    {
        // Asynchronous continuations keep Open from running waiters' code inline on the thread
        // that opens the gate.
        _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (open)
        {
            _tcs.TrySetResult();
        }
    }

    public bool IsOpen => Volatile.Read(ref _tcs).Task.IsCompleted;

    public void Open() => Volatile.Read(ref _tcs).TrySetResult();

    public void Close()
    {
        while (true)
        {
            // If the gate is already closed, there is nothing to replace.
            TaskCompletionSource current = Volatile.Read(ref _tcs);
            if (!current.Task.IsCompleted)
                return;

            TaskCompletionSource fresh = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The swap succeeds only if no other thread replaced the source since it was read; on
            // a lost race the loop rereads and tries again.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _tcs, fresh, current), current))
                return;
        }
    }

    public Task WaitAsync(CancellationToken ct)
    {
        Task current = Volatile.Read(ref _tcs).Task;
        // An open gate returns an already completed task, so the token is only consulted while
        // waiting.
        return current.IsCompleted ? Task.CompletedTask : current.WaitAsync(ct);
    }
}

internal sealed class HostThrottle
{
    private readonly int _limit;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _gates
        = new(StringComparer.OrdinalIgnoreCase);

    public HostThrottle(int limit)
    {
        _limit = limit;
    }

    public bool Enabled => _limit > 0;

    /// <summary>
    /// A limit of zero or less returns null, meaning no per-host cap. The authority includes the
    /// port, so example.com:80 and example.com:8080 get separate semaphores.
    /// </summary>
    public SemaphoreSlim? For(Uri url) =>
        _limit > 0
            ? _gates.GetOrAdd(url.Authority, _ => new SemaphoreSlim(_limit, _limit))
            : null;

    public void Clear()
    {
        foreach (string key in _gates.Keys)
        {
            // Only idle gates, whose free slots equal the limit, are removed and disposed, so
            // semaphores still held are kept.
            if (_gates.TryGetValue(key, out SemaphoreSlim? gate)
                && gate.CurrentCount == _limit
                && _gates.TryRemove(key, out SemaphoreSlim? removed))
            {
                removed.Dispose();
            }
        }
    }
}

public sealed class SwarmDownloaderOptions
{
    public int Concurrency { get; set; } = 8;
    public int MaxConcurrentPerHost { get; set; } = 4;
    public int BufferSize { get; set; } = 128 * 1024;
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ItemTimeout { get; set; } = TimeSpan.Zero;
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public string PartialSuffix { get; set; } = ".part";
    public bool ResumePartials { get; set; } = true;
    public bool OverwriteExisting { get; set; } = true;
    public bool KeepPartialOnFailure { get; set; }
    public bool PauseMidTransfer { get; set; }
    public bool PreallocateFiles { get; set; } = true;
    public bool VerifyContentLength { get; set; } = true;

    public TimeSpan ProgressInterval { get; set; } = TimeSpan.FromSeconds(1);
    public bool RaiseEventsInline { get; set; }

    public Action<Exception>? HandlerExceptionSink { get; set; }

    public DecompressionMethods AutomaticDecompression { get; set; } = DecompressionMethods.All;
    public string UserAgent { get; set; } = "Patcher/1.0";
    public HttpClient? HttpClient { get; set; }
    public bool DisposeHttpClient { get; set; }

    internal void Validate()
    {
        if (Concurrency < 1) throw new ArgumentOutOfRangeException(nameof(Concurrency));
        // Zero passes validation; HostThrottle treats it as unlimited.
        if (MaxConcurrentPerHost < 0) throw new ArgumentOutOfRangeException(nameof(MaxConcurrentPerHost));
        if (BufferSize < 4096) throw new ArgumentOutOfRangeException(nameof(BufferSize));
        if (StallTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(StallTimeout));
        if (string.IsNullOrWhiteSpace(PartialSuffix)) throw new ArgumentException("PartialSuffix is required.");
    }
}
