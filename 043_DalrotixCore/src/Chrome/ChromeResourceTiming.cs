/*
 * Holds the timing values of one network request as doubles: the request time plus a start and an
 * end for each phase, from proxy and DNS lookup through connect, TLS, service worker, send and
 * push to header receipt. The copy constructor copies every value into a new, independent object,
 * since all members are plain doubles.
 */
namespace Dalrotix.Core.Chrome;

public sealed class ChromeResourceTiming
{
    public double RequestTime { get; set; }
    public double ProxyStart { get; set; }
    public double ProxyEnd { get; set; }
    public double DnsStart { get; set; }
    public double DnsEnd { get; set; }
    public double ConnectStart { get; set; }
    public double ConnectEnd { get; set; }
    public double SslStart { get; set; }
    public double SslEnd { get; set; }
    public double WorkerStart { get; set; }
    public double WorkerReady { get; set; }
    public double SendStart { get; set; }
    public double SendEnd { get; set; }
    public double PushStart { get; set; }
    public double PushEnd { get; set; }
    public double ReceiveHeadersEnd { get; set; }
    public double ReceiveHeadersStart { get; set; }

    public ChromeResourceTiming() { }

    public ChromeResourceTiming(ChromeResourceTiming responseTiming)
    {
        // A null source is not an error. The copy then keeps every property at 0, the same as the
        // parameterless constructor.
        if (responseTiming == null)
        {
            return;
        }
        RequestTime = responseTiming.RequestTime;
        ProxyStart = responseTiming.ProxyStart;
        ProxyEnd = responseTiming.ProxyEnd;
        DnsStart = responseTiming.DnsStart;
        DnsEnd = responseTiming.DnsEnd;
        ConnectStart = responseTiming.ConnectStart;
        ConnectEnd = responseTiming.ConnectEnd;
        SslStart = responseTiming.SslStart;
        SslEnd = responseTiming.SslEnd;
        WorkerStart = responseTiming.WorkerStart;
        WorkerReady = responseTiming.WorkerReady;
        SendStart = responseTiming.SendStart;
        SendEnd = responseTiming.SendEnd;
        PushStart = responseTiming.PushStart;
        PushEnd = responseTiming.PushEnd;
        ReceiveHeadersEnd = responseTiming.ReceiveHeadersEnd;
        ReceiveHeadersStart = responseTiming.ReceiveHeadersStart;
    }
}
