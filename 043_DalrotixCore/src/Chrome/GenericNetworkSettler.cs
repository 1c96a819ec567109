/*
 * Waits until a page's network activity has settled, judged from DevTools Network events rather
 * than a fixed delay. WaitAsync takes the main frame's origin, enables the Network domain and
 * subscribes a handler that sorts each new request into an essential or a noise in-flight set,
 * then polls every 100 ms. It returns once no essential request is in flight, none has started,
 * got a response or ended for the minimum quiet time, and the noise count is within its limit, or
 * once the total cap is reached. The handler stays subscribed after WaitAsync returns until
 * DisposeAsync removes it and disables Network if it was enabled here.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using PuppeteerSharp;

namespace Dalrotix.Core.Chrome;

public sealed class GenericNetworkSettler : IAsyncDisposable
{
    private readonly IPage _page;
    private readonly TimeSpan _minQuiet;
    private readonly TimeSpan _maxTotal;
    /// <summary>
    /// Age after which an in-flight essential XHR or Fetch request is considered for moving to the
    /// noise set.
    /// </summary>
    private readonly TimeSpan _longPoll;
    private readonly int _maxNoiseInflight;
    private readonly bool _imagesEssential;
    private readonly CancellationToken _ct;

    /// <summary>
    /// Null when the main frame URL is empty or cannot be parsed; then no request counts as
    /// same-origin.
    /// </summary>
    private string? _mainOrigin;
    private DateTime _startUtc;
    /// <summary>
    /// Moved forward on each start, response or end of an essential request; the quiet window is
    /// measured from here.
    /// </summary>
    private DateTime _lastEssentialActivityUtc;

    private EventHandler<MessageEventArgs>? _handler;
    private bool _enabledNetwork;

    /// <summary>
    /// Every request seen since subscribing, keyed by protocol request id. The collections are
    /// concurrent because the event handler writes while the poll loop reads counts.
    /// </summary>
    private readonly ConcurrentDictionary<string, Req> _all = new();
    private readonly ConcurrentDictionary<string, byte> _essentialInflight = new();
    private readonly ConcurrentDictionary<string, byte> _noiseInflight = new();

    public GenericNetworkSettler(IPage page, TimeSpan minQuiet, TimeSpan maxTotal, TimeSpan longPoll, int maxNoiseInflight,
        bool imagesEssential, CancellationToken ct = default)
    {
        _page = page;
        _minQuiet = minQuiet;
        _maxTotal = maxTotal;
        _longPoll = longPoll;
        // A negative limit is clamped to zero, which means no noise request may be in flight when
        // the wait settles.
        _maxNoiseInflight = Math.Max(0, maxNoiseInflight);
        _imagesEssential = imagesEssential;
        _ct = ct;
    }

    public async Task WaitAsync()
    {
        // The quiet window starts at the call itself, so even with no traffic the wait lasts at
        // least the minimum quiet time, unless the total cap is shorter.
        _startUtc = DateTime.UtcNow;
        _lastEssentialActivityUtc = _startUtc;

        try
        {
            var mainUrl = _page.MainFrame?.Url ?? string.Empty;
            _mainOrigin = GetOrigin(mainUrl);
        }
        catch
        {
            _mainOrigin = null;
        }

        // Enable Network now (after your preNav subscriptions)
        try
        {
            // If enabling fails, the error is ignored and _enabledNetwork stays false, so
            // DisposeAsync will not disable a domain it did not turn on.
            await _page.Client.SendAsync("Network.enable", new
            {
                maxTotalBufferSize = 50 * 1000 * 1000, // 50MB
                maxResourceBufferSize = 25 * 1000 * 1000,  // 25MB per resource
                maxPostDataSize = 65536
            }).ConfigureAwait(false);

            _enabledNetwork = true;
        }
        catch { /* ignore */ }

        _handler = (_, e) =>
        {
            try
            {
                switch (e.MessageID)
                {
                    case "Network.requestWillBeSent":
                        OnRequestWillBeSent(e.MessageData);
                        break;
                    case "Network.responseReceived":
                        OnResponseReceived(e.MessageData);
                        break;
                    case "Network.loadingFinished":
                    case "Network.loadingFailed":
                        // Finished and failed requests are handled alike, since both end the
                        // request's in-flight state.
                        OnRequestDone(e.MessageData);
                        break;
                }
            }
            catch { /* ignore */ }
        };

        // Requests already in flight before this subscription are never recorded, so they neither
        // block the wait nor count as noise.
        _page.Client.MessageReceived += _handler;

        while (true)
        {
            // Cancellation surfaces as OperationCanceledException here or from the delay, and the
            // handler stays subscribed until disposal.
            _ct.ThrowIfCancellationRequested();

            var now = DateTime.UtcNow;

            // Promote long-polled XHR/Fetch to “noise” after _longPoll to avoid blocking
            PromoteLongPollsToNoise(now);

            var essentialAreZero = _essentialInflight.Count == 0;
            var quiet = (now - _lastEssentialActivityUtc) >= _minQuiet;
            // Example: with a limit of 2, a page holding two open background requests can still
            // settle, but a third one keeps it waiting until one ends or the cap passes.
            var noiseUnderLimit = _noiseInflight.Count <= _maxNoiseInflight;

            if (essentialAreZero && quiet && noiseUnderLimit)
                break;

            // The cap is checked after the settle test, and the loop can run past the cap by up to
            // one 100 ms delay.
            if ((now - _startUtc) >= _maxTotal)
                break;

            await Task.Delay(100, _ct).ConfigureAwait(false);
        }
    }

    private sealed class Req
    {
        public string Id { get; init; } = default!;
        public string? Url { get; init; }
        public string ResourceType { get; set; } = default!;
        public string InitiatorType { get; set; } = default!;
        public DateTime StartedUtc { get; init; }
        public bool SameOrigin { get; init; }
        public bool ClassifiedEssential { get; set; }
        public bool Finished { get; set; }
    }

    // --- Event handlers ---

    private void OnRequestWillBeSent(JsonElement p)
    {
        // A missing requestId throws, the handler's catch swallows it, and the request is not
        // tracked.
        var requestId = p.GetProperty("requestId").GetString()!;
        var now = DateTime.UtcNow;

        string? url = null;
        string? resourceType = null;
        string? initiatorType = null;

        if (p.TryGetProperty("request", out var req) && req.TryGetProperty("url", out var urlEl))
            url = urlEl.GetString();

        if (p.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String)
            resourceType = typeEl.GetString();

        if (p.TryGetProperty("initiator", out var init) && init.TryGetProperty("type", out var initTypeEl) && initTypeEl.ValueKind == JsonValueKind.String)
            initiatorType = initTypeEl.GetString();

        var sameOrigin = IsSameOrigin(url, _mainOrigin);

        var rq = new Req
        {
            Id = requestId,
            Url = url,
            ResourceType = resourceType ?? string.Empty,
            InitiatorType = initiatorType ?? string.Empty,
            StartedUtc = now,
            SameOrigin = sameOrigin,
            ClassifiedEssential = ClassifyEssential(resourceType, sameOrigin, initiatorType),
            Finished = false
        };

        // The indexer replaces an earlier entry with the same id instead of failing, while TryAdd
        // below leaves the in-flight set unchanged for a repeated id.
        _all[requestId] = rq;

        if (rq.ClassifiedEssential)
        {
            _essentialInflight.TryAdd(requestId, 1);
            _lastEssentialActivityUtc = now; // starting work resets quiet window
        }
        else
        {
            _noiseInflight.TryAdd(requestId, 1);
        }
    }

    private void OnResponseReceived(JsonElement p)
    {
        var requestId = p.GetProperty("requestId").GetString();
        // Only a response to a request still counted as essential extends the quiet window; noise
        // responses do not.
        if (requestId != null && _essentialInflight.ContainsKey(requestId))
            _lastEssentialActivityUtc = DateTime.UtcNow;
    }

    private void OnRequestDone(JsonElement p)
    {
        var requestId = p.GetProperty("requestId").GetString();

        if (requestId == null)
            return;

        // An id never recorded here gives a null entry and falls to the noise branch, where the
        // removal changes nothing.
        _all.TryGetValue(requestId, out var rq);

        if (rq != null && rq.ClassifiedEssential)
        {
            _essentialInflight.TryRemove(requestId, out _);
            _lastEssentialActivityUtc = DateTime.UtcNow; // finishing work resets quiet window
        }
        else
        {
            _noiseInflight.TryRemove(requestId, out _);
        }

        if (rq != null)
            rq.Finished = true;
    }

    private void PromoteLongPollsToNoise(DateTime now)
    {
        // Only essential types can be promoted (XHR/Fetch earlier classified essential).
        // If they've been inflight too long, move to noise so they can't block.
        foreach (var kv in _essentialInflight)
        {
            if (!_all.TryGetValue(kv.Key, out var rq))
                continue;

            if (!(rq.ResourceType.Equals("XHR", StringComparison.OrdinalIgnoreCase) ||
                  rq.ResourceType.Equals("Fetch", StringComparison.OrdinalIgnoreCase)))
                continue;

            // A request is considered only once it has run at least _longPoll. Example: with 10 s,
            // a Fetch started at t=0 is still left alone on the tick at 9.9 s.
            if ((now - rq.StartedUtc) < _longPoll)
                continue;

            // Move to noise when it has been running long — this avoids permanent block due to long polls.
            if (rq.SameOrigin && !rq.InitiatorType.Equals("script", StringComparison.OrdinalIgnoreCase))
                continue;

            // TryRemove fails if OnRequestDone removed the id first, so a request that has just
            // ended is not added to noise.
            if (_essentialInflight.TryRemove(kv.Key, out _))
                _noiseInflight.TryAdd(kv.Key, 1);
        }
    }

    private bool ClassifyEssential(string resourceType, bool sameOrigin, string initiatorType)
    {
        // A request with no type is essential only when it shares the main origin.
        if (string.IsNullOrEmpty(resourceType))
            return sameOrigin; // strict for unknown

        // High-noise always excluded
        if (resourceType.Equals("WebSocket", StringComparison.OrdinalIgnoreCase)) return false;
        if (resourceType.Equals("EventSource", StringComparison.OrdinalIgnoreCase)) return false;
        if (resourceType.Equals("Ping", StringComparison.OrdinalIgnoreCase)) return false;
        if (resourceType.Equals("Beacon", StringComparison.OrdinalIgnoreCase)) return false;
        if (resourceType.Equals("Preflight", StringComparison.OrdinalIgnoreCase)) return false;

        // Document/Stylesheet/Script/Font essential
        if (resourceType.Equals("Document", StringComparison.OrdinalIgnoreCase)) return true;
        if (resourceType.Equals("Stylesheet", StringComparison.OrdinalIgnoreCase)) return true;
        if (resourceType.Equals("Script", StringComparison.OrdinalIgnoreCase)) return true;
        if (resourceType.Equals("Font", StringComparison.OrdinalIgnoreCase)) return true;

        // Images → essential only if option set (typically false)
        if (resourceType.Equals("Image", StringComparison.OrdinalIgnoreCase)) return _imagesEssential;

        // XHR/Fetch → same-origin and not script-initiated
        if (resourceType.Equals("XHR", StringComparison.OrdinalIgnoreCase) ||
            resourceType.Equals("Fetch", StringComparison.OrdinalIgnoreCase))
        {
            // Example: a same-origin Fetch with initiator type parser is essential, while the same
            // request with initiator type script, or one from another origin, is noise.
            if (sameOrigin)
                return !initiatorType.Equals("script", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        // Other types (Manifest/TextTrack/… ) → default to same-origin only
        return sameOrigin;
    }

    private static string? GetOrigin(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var u = new Uri(url);
            // normalize origin (scheme + host + optional port)
            var portPart = u.IsDefaultPort ? "" : $":{u.Port}";
            return $"{u.Scheme}://{u.Host}{portPart}";
        }
        catch { return null; }
    }

    private static bool IsSameOrigin(string? url, string? origin)
    {
        if (string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(url))
            return false;
        try
        {
            var o = GetOrigin(url);
            // The comparison ignores case, so scheme and host case do not split origins, and a URL
            // that yields no origin is never same-origin.
            return o?.Equals(origin, StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        if (_handler is not null)
            _page.Client.MessageReceived -= _handler;

        // Network is disabled only if WaitAsync enabled it, and a failure to disable is ignored.
        if (_enabledNetwork)
        {
            try { await _page.Client.SendAsync("Network.disable"); } catch { }
        }
    }
}
