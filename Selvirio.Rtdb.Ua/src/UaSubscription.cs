/*
 * Per-subscription state shared between its sampler thread and publish handling. Items and the
 * next item id belong under ItemsLock, pending change batches wait in Outbox, and sent messages
 * are kept in a short buffer for republish. Flags read across threads are volatile.
 */
namespace Selvirio.Rtdb.Ua;

internal sealed class UaSubscription
{
    public uint SequenceNumber;
    public DateTime LastPublishUtc;
    public volatile Thread? Sampler;
    public volatile bool Stopped;
    public volatile bool Enabled = true;
    public readonly object ItemsLock = new();
    public readonly List<UaMonitoredItem> Items = new();
    public uint NextItemId = 1;
    public readonly List<UaNotificationBatch> Outbox = new();
    public readonly List<(uint Seq, byte[] Message)> RepublishBuf = new();

    public UaSubscription(uint id, double interval, uint lifetime, uint keepAlive)
    {
        Id = id;
        PublishingInterval = interval;
        LifetimeCount = lifetime;
        KeepAliveCount = keepAlive;
        // Starting the clock at creation means the first keep-alive is measured from then; with a
        // 1000 ms interval and KeepAliveCount 0, KeepAliveDue turns true after 1000 ms, since a
        // count of 0 is treated as 1.
        LastPublishUtc = DateTime.UtcNow;
    }

    public uint Id { get; }
    public double PublishingInterval { get; set; }
    public uint LifetimeCount { get; set; }
    public uint KeepAliveCount { get; set; }

    /// <summary>PublishingInterval × KeepAliveCount 圈无数据即发空 keepAlive。
    /// 必须与"是否为本批首发"解耦：第二次 Publish 晚到也要发 keepAlive。</summary>
    public bool KeepAliveDue(DateTime nowUtc) =>
        (nowUtc - LastPublishUtc).TotalMilliseconds
            >= PublishingInterval * Math.Max(KeepAliveCount, 1u);

    /// <summary>
    /// Keeps the newest 32 messages, so adding a 33rd drops the oldest; it takes no lock of its
    /// own.
    /// </summary>
    public void RememberRepublish(uint seq, byte[] message)
    {
        RepublishBuf.Add((seq, message));
        if (RepublishBuf.Count > 32) RepublishBuf.RemoveAt(0);
    }
}
