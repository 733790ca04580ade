/*
 * Moves write batches from callers to the engine through a bounded channel read by one background
 * worker. TryPublish enqueues without blocking and counts rejections when the channel is full. The
 * worker appends each batch, updates the counters, and reports null or the exception to the job's
 * completion if it has one. Dispose stops publishing, completes the channel, waits up to
 * DrainTimeoutMs for queued jobs, then cancels any job held at the gate and waits for the worker.
 */
using Selvirio.TsFile.Core;
using System.Threading.Channels;

namespace Selvirio.Rtdb.Core;

/// <summary>
/// 写 pipeline：HTTP 请求到达 → 有界内存队列 → 独立动态写 runtime 落盘 → 可选 sync
/// 等落盘完成或 worker 故障返回结构化错误。请求线程只发布引用，不接触引擎，写入不再依赖
/// 任何 HTTP/ASP.NET 工作线程。Shutdown sequence：stop accepting → drain queue（写盘硬规则）。
/// </summary>
public sealed class RtdbPipeline : IDisposable
{
    private readonly TsDatabase _engine;
    private readonly Channel<WriteJob> _channel;
    private readonly Task _worker;
    /// <summary>
    /// Starts open; while it is reset, the worker holds each dequeued job before calling Append.
    /// </summary>
    private readonly ManualResetEventSlim _gate = new(initialState: true);
    private readonly CancellationTokenSource _shutdownCts = new();
    private int _queueDepth;
    private long _writesAccepted;
    private long _writeBatches;
    private long _writeErrors;
    private long _queueRejected;
    private bool _disposed;
    private int _drainTimeoutMs = 5000;

    public RtdbPipeline(TsDatabase engine, int capacityBatches)
    {
        _engine = engine;
        // Capacity is at least 1, even when the configured value is 0 or negative. FullMode Wait
        // only affects awaiting writers; TryWrite here fails at once when the channel is full.
        _channel = Channel.CreateBounded<WriteJob>(new BoundedChannelOptions(Math.Max(1, capacityBatches))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });
        _worker = Task.Run(RunAsync);
    }

    public int QueueDepth => Volatile.Read(ref _queueDepth);
    public long WritesAccepted => Interlocked.Read(ref _writesAccepted);
    public long WriteBatches => Interlocked.Read(ref _writeBatches);
    public long WriteErrors => Interlocked.Read(ref _writeErrors);
    public long QueueRejected => Interlocked.Read(ref _queueRejected);

    public bool TryPublish(WriteJob job)
    {
        // The lock pairs with Dispose so that the disposed check and TryWrite act as one step. A
        // publish racing shutdown either lands before the writer completes or throws storage_off;
        // it is never counted as a rejection.
        lock (this)
        {
            if (_disposed) throw new RtdbException("storage_off", "写管线已关闭");
            if (!_channel.Writer.TryWrite(job))
            {
                Interlocked.Increment(ref _queueRejected);
                return false;
            }
            // Counts jobs that are published but not yet dequeued; the worker decrements it on
            // dequeue, before Append runs.
            Interlocked.Increment(ref _queueDepth);
            return true;
        }
    }

    private async Task RunAsync()
    {
        await foreach (var job in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            Interlocked.Decrement(ref _queueDepth);
            Exception? error = null;
            try
            {
                // With the gate closed, this waits until it reopens or the shutdown token is
                // cancelled; that cancellation exception is then recorded as this job's error.
                _gate.Wait(_shutdownCts.Token);
                var result = _engine.Append(job.Points);
                // Adds the count the engine reports as accepted, which can differ from the number
                // of points in the batch.
                Interlocked.Add(ref _writesAccepted, result.Accepted);
                Interlocked.Increment(ref _writeBatches);
            }
            catch (Exception ex)
            {
                error = ex;
                Interlocked.Increment(ref _writeErrors);
            }
            // Every dequeued job completes with null or its exception, so a waiting sync writer is
            // released either way.
            job.Completion?.TrySetResult(error);
        }
    }

    /// <summary>测试用：阻塞/放行 worker 落盘（模拟慢盘以验证队列满），不影响发布。</summary>
    public void BlockWorker() => _gate.Reset();
    public void UnblockWorker() => _gate.Set();

    public void Dispose()
    {
        int drainMs;
        lock (this)
        {
            if (_disposed) return;
            _disposed = true;
            _channel.Writer.TryComplete();
            drainMs = _drainTimeoutMs;
        }
        try
        {
            // Waiting with a timeout returns false instead of throwing when the drain doesn't
            // finish. The cancellation below then releases a job held at the gate.
            _worker.Wait(TimeSpan.FromMilliseconds(drainMs)); // drain
        }
        catch (Exception)
        {
            // worker 异常已计入 WriteErrors；Dispose 不传播。
        }
        _shutdownCts.Cancel();
        // Jobs still queued now fail with the cancellation at once; the worker ends before the gate
        // and token source go, and no Append runs after Dispose returns. WaitAny does not throw.
        Task.WaitAny(_worker);
        _shutdownCts.Dispose();
        _gate.Dispose();
    }

    public int DrainTimeoutMs
    {
        get => Volatile.Read(ref _drainTimeoutMs);
        set => Volatile.Write(ref _drainTimeoutMs, value);
    }

    public sealed class WriteJob
    {
        public WriteJob(List<WritePoint> points)
        {
            Points = points;
        }

        public List<WritePoint> Points { get; }

        /// <summary>sync=true 时非空：worker 落盘后回调（null=成功；非 null=Append 异常）。请求线程等待。</summary>
        public TaskCompletionSource<Exception?>? Completion { get; init; }
    }
}
