/*
 * A background thread takes publish results off a queue obtained from the client, fills gaps in
 * the sequence numbers by requesting republishes, and passes each notification to the callback.
 * Any error while running marks the subscription faulted, reports it once and ends the thread.
 * Dispose stops the loop, unregisters, waits briefly and deletes the subscription.
 */
using System.Collections.Concurrent;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// 客户端持续订阅：把服务端推送的 <see cref="UaClient.PublishResult"/> 分发到回调。
/// 含序号检测：发现缺号即调 <see cref="UaClient.RepublishGet"/> 补拉。
/// </summary>
public sealed class UaClientSubscription : IDisposable
{
    private readonly UaClient _client;
    private readonly Thread _pump;
    private volatile bool _stop;
    private uint _lastSeq;
    private readonly BlockingCollection<UaClient.PublishResult> _queue;

    public uint SubscriptionId { get; }

    public UaClientSubscription(UaClient client, uint subscriptionId)
    {
        _client = client;
        SubscriptionId = subscriptionId;
        _queue = client.RegisterSubscription(subscriptionId);
        _pump = new Thread(PumpLoop) { IsBackground = true, Name = "ua-client-sub-" + subscriptionId };
        _pump.Start();
    }

    /// <summary>通知回调：(客户端句柄, 数据值)。</summary>
    public Action<uint, UaDataValue>? OnNotification { get; set; }

    /// <summary>链路异常回调：收包关闭/超时/解码失败等导致订阅失效时触发。</summary>
    public Action<Exception>? OnFault { get; set; }

    /// <summary>订阅是否已失效（链路断/超时）。失效后应 <see cref="Dispose"/> 并重新订阅。</summary>
    public bool Faulted { get; private set; }

    private void PumpLoop()
    {
        while (!_stop)
        {
            try
            {
                // 回调在构造之后才设：设好前不取结果，初值等通知留在队列里，不被无回调地丢掉
                if (OnNotification is null) { Thread.Sleep(20); continue; }
                // The 400 ms timeout lets the loop recheck _stop when nothing arrives.
                if (!_queue.TryTake(out var pr, 400)) continue;
                if (pr is null) throw new UaCodecException("通道关闭：订阅队列已关闭");
                // 缺号补拉
                if (_lastSeq != 0 && pr.SequenceNumber > _lastSeq + 1)
                    for (uint m = _lastSeq + 1; m < pr.SequenceNumber; m++)
                    {
                        // A _lastSeq of 0 means nothing has been seen yet, so the first result
                        // never triggers a backfill; e.g. last 5 and new 8 republishes 6 and 7 in
                        // order before 8 is dispatched.
                        var rp = _client.RepublishGet(SubscriptionId, m);
                        if (rp != null) Dispatch(rp);
                    }
                // An older or repeated number is still dispatched but never lowers _lastSeq.
                if (pr.SequenceNumber > _lastSeq) _lastSeq = pr.SequenceNumber;
                Dispatch(pr);
            }
            catch (Exception ex) when (!_stop)
            {
                // 链路异常：记 Faulted 并转交，不再静默死线程
                Faulted = true;
                try { OnFault?.Invoke(ex); } catch { }
                break;
            }
            catch { break; }
        }
    }

    private void Dispatch(UaClient.PublishResult p)
    {
        // Reading the callback once means a concurrent reset cannot null it mid-loop; each handler
        // error is swallowed so later notifications still arrive.
        var cb = OnNotification;
        if (cb is null) return;
        foreach (var (h, dv) in p.Notifications)
            try { cb.Invoke(h, dv); } catch { }
    }

    public void Dispose()
    {
        // Setting _stop first makes the exception filter treat errors during shutdown as a quiet
        // exit rather than a fault.
        _stop = true;
        _client.UnregisterSubscription(SubscriptionId);
        // The join is bounded at two seconds, so Dispose returns even if a callback blocks.
        try { _pump.Join(2000); } catch { }
        try { _client.DeleteSubscription(SubscriptionId); } catch { }
    }
}
