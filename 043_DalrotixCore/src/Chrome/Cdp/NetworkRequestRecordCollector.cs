/*
 * Records per-request network data for one page load by listening to raw Chrome DevTools Protocol
 * messages on a PuppeteerSharp page session, storing one record per request id in a concurrent
 * map. AttachAsync first turns on document response interception and the Page domain, then
 * subscribes a handler that starts an async processor for each message without awaiting it, so
 * messages can be processed concurrently. Network events fill in request, response, timing,
 * priority and end data on the records. Main-frame navigations and paused 3xx document responses
 * are treated as redirects: they are reported through a callback, written onto the document
 * record, and the redirected document is aborted. A lock-guarded set of URLs links a requested
 * navigation to the paused response that later arrives for it, and callers read results through
 * GetSnapshot before DisposeAsync clears them.
 */
using PuppeteerSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.Chrome.Cdp;

/// <summary>
/// Collect all requests for a single-page load.
/// Attach BEFORE navigation.
/// </summary>
public sealed class NetworkRequestRecordCollector : IAsyncDisposable
{
    private readonly IPage _page;
    /// <summary>
    /// Keyed by CDP request id with ordinal comparison. Records are created with GetOrAdd by
    /// whichever creating event arrives first, so a record can hold response fields without request
    /// fields; the end and priority events only update records that already exist.
    /// </summary>
    private readonly ConcurrentDictionary<string, NetworkRequestRecord> _map = new(StringComparer.Ordinal);
    /// <summary>
    /// Target URL of the load; a record whose Url equals its AbsoluteUri exactly is flagged as the
    /// document request, and it is one of the keys used to find the main document when a navigation
    /// is seen.
    /// </summary>
    private readonly Uri _uri;
    private bool _enabledPage;
    /// <summary>
    /// Captured once at construction; navigation and paused-response handling compare frame ids
    /// against this value to restrict redirect handling to the main frame.
    /// </summary>
    private readonly string _mainFrameId;

    /// <summary>
    /// Guards _pendingBlock, because the message processor runs on thread-pool tasks that can
    /// overlap.
    /// </summary>
    private readonly Lock _pendingBlockLock = new();
    /// <summary>
    /// URLs of main-frame navigations that still await their paused document response. Being a set,
    /// two navigations to the same URL leave one entry, so only the first matching paused response
    /// is claimed through it.
    /// </summary>
    private readonly HashSet<string> _pendingBlock = new(StringComparer.Ordinal);

    // We store the handler so we can unsubscribe on dispose (null-safe).
    private EventHandler<MessageEventArgs>? _handler;

    /// <summary>
    /// The page is required and its main frame id is read immediately, so the page must already
    /// have a main frame; uri is stored as given.
    /// </summary>
    public NetworkRequestRecordCollector(IPage page, Uri uri)
    {
        _page = page ?? throw new ArgumentNullException(nameof(page));
        _uri = uri;
        _mainFrameId = _page.MainFrame.Id;
    }

    /// <summary>
    /// The callback receives a status and a URL: 0 with the navigation URL for navigation-based
    /// redirects, or the 3xx status with the Location header for server redirects. Failures while
    /// enabling either domain are swallowed, so attaching still subscribes.
    /// </summary>
    public async Task AttachAsync(Action<int, string?> onRedirectDetectedAndBlocked, CancellationToken ct = default)
    {
        await EnableFetchAsync().ConfigureAwait(false);
        await EnablePageAsync().ConfigureAwait(false);

        // Captured by the closure and shared by every concurrent invocation of the processor; once
        // set to true it is never reset.
        var redirectDetected = false;

        // Fire-and-forget: each message starts its own task, so the order in which records are
        // updated is not guaranteed to match the order the messages arrived in.
        _handler = (_, e) =>
        {
            _ = ProcessMessageAsync(e).ContinueWith(t =>
            {
                // Reading Exception marks a faulted task as observed, so an unhandled failure does
                // not surface as an unobserved task exception.
                _ = t.Exception;
            }, TaskScheduler.Default);
        };

        // Subscribed only after both domains are enabled, so events raised during enabling are not
        // seen.
        _page.Client.MessageReceived += _handler;

        // Every exception is swallowed by the catch at the end, so a message missing a required
        // property, such as requestId or response status, is simply dropped.
        async Task ProcessMessageAsync(MessageEventArgs e)
        {
            try
            {
                // Once a redirect has been seen, every later event is ignored, including Network
                // events for other requests, except Fetch.requestPaused, so paused requests are
                // still continued or failed.
                if (redirectDetected && e.MessageID != "Fetch.requestPaused")
                    return;

                switch (e.MessageID)
                {
                    case "Network.requestWillBeSent":
                        {
                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();
                            var request = data.GetProperty("request");
                            var url = request.GetProperty("url").GetString();

                            // ignore synthetic/embedded resources created via callbacks
                            if (string.IsNullOrEmpty(url) ||
                                url.StartsWith("data:", StringComparison.InvariantCultureIgnoreCase) ||
                                url.StartsWith("blob:", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // No record is created for these URLs, so later loadingFinished or
                                // loadingFailed events for the same id find nothing to update; a
                                // responseReceived event would still create a bare record through
                                // GetOrAdd.
                                return;
                            }

                            var resourceType = data.TryGetProperty("type", out var rtEl) && rtEl.ValueKind == JsonValueKind.String
                                ? rtEl.GetString()
                                : null;

                            // For redirect chains CDP repeats the request id, so each hop
                            // overwrites Method, Url, ResourceType and the timestamp with the
                            // values of the latest hop.
                            var rec = _map.GetOrAdd(requestId!, id => new NetworkRequestRecord { RequestId = id });

                            rec.Method = request.GetProperty("method").GetString();
                            rec.Url = url;
                            rec.ResourceType = resourceType;

                            rec.RequestWillBeSentUtc = DateTime.UtcNow;

                            // The flag is only computed while it is still null, so the first URL
                            // it is evaluated with decides it.
                            DetermineIfDocumentRequest(rec);

                            // Why / cause / chain and per-request priority (DevTools Network tab toggles).
                            if (data.TryGetProperty("initiator", out var initiatorEl))
                            {
                                if (initiatorEl.TryGetProperty("type", out var typeEl))
                                    rec.Initiator = typeEl.GetString();
                                if (initiatorEl.TryGetProperty("url", out var urlEl))
                                    rec.InitiatorUrl = urlEl.GetString();
                            }
                            ReadRequestPriority(rec, request);
                            
                            ReadRequestWillBeSent(rec, data);

                            // The dictionary is created once and then cleared and refilled by
                            // PopulateHeaders, so a repeated event replaces the headers instead of
                            // merging them.
                            rec.RequestHeaders ??= new Dictionary<string, string>(32, StringComparer.OrdinalIgnoreCase);
                            PopulateHeaders(rec.RequestHeaders, request);
                            break;
                        }

                    case "Network.responseReceived":
                        {
                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();
                            var resourceType = data.TryGetProperty("type", out var rtEl) && rtEl.ValueKind == JsonValueKind.String
                                ? rtEl.GetString()
                                : null;

                            var response = data.GetProperty("response");

                            // GetInt32 requires a numeric status; if it is missing, the exception
                            // is swallowed and the whole event is dropped.
                            var status = response.GetProperty("status").GetInt32();
                            var mimeType = response.TryGetProperty("mimeType", out var mt) && mt.ValueKind == JsonValueKind.String
                                ? mt.GetString()
                                : null;

                            var rec = _map.GetOrAdd(requestId!, id => new NetworkRequestRecord { RequestId = id });
                            // Keeps the type already recorded from requestWillBeSent and only
                            // fills it when absent.
                            rec.ResourceType ??= resourceType;

                            rec.StatusCode = status;
                            rec.MimeType = mimeType;
                            rec.ResponseReceivedUtc = DateTime.UtcNow;


                            rec.ResponseHeaders ??= new Dictionary<string, string>(32, StringComparer.OrdinalIgnoreCase);
                            PopulateHeaders(rec.ResponseHeaders, response);

                            ReadResponseProtocolAndTiming(rec, response);

                            break;
                        }

                    case "Network.loadingFinished":
                        {
                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();
                            long? encoded = data.TryGetProperty("encodedDataLength", out var ed) && ed.ValueKind == JsonValueKind.Number
                                ? ed.GetInt64()
                                : null;

                            // Only updates an existing record, so finished events for ignored
                            // data: or blob: requests, or for ids never seen, are dropped.
                            if (!_map.TryGetValue(requestId!, out var rec))
                            {
                                break; // no response record?
                            }

                            rec.LoadingFinishedUtc = DateTime.UtcNow;
                            ReadLoadingEnd(rec, data);

                            rec.EncodedDataLength = encoded;
                            // Both sizes take the same encodedDataLength value, and both are null
                            // when the field is missing or not a number.
                            rec.TransferSize = encoded;
                            break;
                        }

                    case "Network.loadingFailed":
                        {
                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();

                            if (!_map.TryGetValue(requestId!, out var rec))
                                break;

                            rec.LoadingFailedUtc = DateTime.UtcNow;
                            // A failure shares the end timestamp with loadingFinished, so for a
                            // failed request LoadingFinishedTimestamp holds the failure time
                            // unless an earlier end already set it.
                            ReadLoadingEnd(rec, data);
                            ReadLoadingFailed(rec, data);
                            break;
                        }

                    case "Network.resourceChangedPriority":
                        {
                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();
                            if (_map.TryGetValue(requestId!, out var rec))
                                ReadChangedPriority(rec, data);
                            break;
                        }

                    case "Page.frameRequestedNavigation":
                        {
                            var data = e.MessageData;
                            var frameId = data.GetProperty("frameId");
                            // Navigations requested by subframes are ignored; only the main frame
                            // counts as a redirect.
                            if (!string.Equals(frameId.GetString(), _mainFrameId, StringComparison.Ordinal))
                                break;

                            var url = data.GetProperty("url").GetString();
                            var reason = data.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                                ? reasonEl.GetString()
                                : "unknown";

                            // lock is required, so we know which request coming in is actually *this* request when we see it
                            redirectDetected = true;
                            lock (_pendingBlockLock)
                                _pendingBlock.Add(url!);

                            // Status 0 is passed because a client-side navigation has no HTTP
                            // status.
                            onRedirectDetectedAndBlocked?.Invoke(0, url);

                            // find and update the main document record with redirect info
                            var mainDocRec = _map.Values.FirstOrDefault(rec => rec.Url?.Equals(_page.Url, StringComparison.Ordinal) == true) ??
                                _map.Values.FirstOrDefault(rec => rec.IsDocumentRequest == true || (rec.ResourceType?.Equals("Document", StringComparison.OrdinalIgnoreCase) == true && rec.Url?.Equals(_uri.AbsoluteUri, StringComparison.Ordinal) == true)) ??
                                _map.Values.FirstOrDefault(rec => rec.ResourceType?.Equals("Document", StringComparison.OrdinalIgnoreCase) == true);

                            if (mainDocRec != null)
                            {
                                mainDocRec.RedirectUrl = url;
                                mainDocRec.RedirectType = ChromeSessionResponse.GetRedirectType(reason!);
                                // Has an effect only if the record's flag is still unset, because
                                // DetermineIfDocumentRequest never overwrites it.
                                DetermineIfDocumentRequest(mainDocRec);
                            }

                            break;
                        }

                    // This case runs even after a redirect has been detected, because a paused
                    // request stays paused until the collector continues or fails it.
                    case "Fetch.requestPaused":
                        {

                            var data = e.MessageData;
                            var requestId = data.GetProperty("requestId").GetString();
                            var request = data.GetProperty("request");
                            var url = request.GetProperty("url").GetString();

                            // only the response stage is handled
                            if (!((data.TryGetProperty("responseStatusCode", out var statusEl) && statusEl.ValueKind == JsonValueKind.Number) ||
                                data.TryGetProperty("responseErrorReason", out var _)))
                            {
                                break;
                            }

                            // response failed without a status code: let it through
                            if (statusEl.ValueKind != JsonValueKind.Number)
                            {
                                await ContinueFetchRequestAsync(requestId!).ConfigureAwait(false);
                                break;
                            }

                            // Only main-frame document responses are inspected; everything else is continued.

                            if (data.TryGetProperty("resourceType", out var resourceTypeEl) &&
                                resourceTypeEl.ValueKind == JsonValueKind.String &&
                                !string.Equals(resourceTypeEl.GetString(), "Document", StringComparison.Ordinal))
                            {
                                await ContinueFetchRequestAsync(requestId!).ConfigureAwait(false);
                            }
                            else if (!string.Equals(data.GetProperty("resourceType").GetString(), "Document", StringComparison.Ordinal))
                            {
                                await ContinueFetchRequestAsync(requestId!).ConfigureAwait(false);
                            }
                            else if (!string.Equals(data.TryGetProperty("frameId", out var fId) ? fId.GetString() : null, _mainFrameId, StringComparison.Ordinal))
                            {
                                await ContinueFetchRequestAsync(requestId!).ConfigureAwait(false);
                            }
                            else
                            {
                                // This is the document request we preemptively blocked earlier.
                                // Let it fail, don't continue it.

                                bool removed;
                                // Remove succeeds once per URL, so only the first paused response
                                // for a requested navigation is claimed and aborted here.
                                lock (_pendingBlockLock)
                                    removed = _pendingBlock.Remove(url!);


                                if (removed)
                                {
                                    redirectDetected = true;
                                    // The callback fires again here, so one navigation can produce
                                    // two callbacks with status 0, one when it is requested and
                                    // one when its response is aborted.
                                    onRedirectDetectedAndBlocked?.Invoke(0, url);

                                    // waitForCallback makes the call wait for the browser's reply
                                    // before the processor continues.
                                    await _page.Client.SendAsync("Fetch.failRequest", new
                                    {
                                        requestId,
                                        errorReason = "Aborted"
                                    }, waitForCallback: true).ConfigureAwait(false);

                                    break;
                                }


                                var statCode = statusEl.GetInt32();

                                // if this is a server-side redirect, abort it
                                // so we don’t get a follow-up main-frame navigation
                                if (statCode >= 300 && statCode <= 399)
                                {
                                    redirectDetected = true;

                                    // pull Location out of headers if we can
                                    string? location = null;
                                    if (data.TryGetProperty("responseHeaders", out var hdrs) &&
                                        hdrs.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var it in hdrs.EnumerateArray())
                                        {
                                            if (it.TryGetProperty("name", out var nEl) &&
                                                nEl.ValueKind == JsonValueKind.String &&
                                                nEl.GetString()!.Equals("location", StringComparison.OrdinalIgnoreCase) &&
                                                it.TryGetProperty("value", out var vEl) &&
                                                vEl.ValueKind == JsonValueKind.String)
                                            {
                                                location = vEl.GetString();
                                                break;
                                            }
                                        }
                                    }

                                    // Fetch pauses carry their own request id, so the Network
                                    // record is found by URL first; only if none matches is a
                                    // record created under the Fetch id.
                                    var docRequestKey = _map.Values.FirstOrDefault(r => r.Url?.Equals(url, StringComparison.Ordinal) == true)?.RequestId ?? requestId;

                                    var rec2 = _map.GetOrAdd(docRequestKey!, id => new NetworkRequestRecord { RequestId = id });
                                    rec2.StatusCode = statCode;
                                    rec2.RedirectUrl = location;
                                    rec2.RedirectType = Dalrotix.Core.WebsiteAuditor.Urls.RedirectType.HTTPHeader;
                                    rec2.ResponseReceivedUtc = DateTime.UtcNow;
                                    DetermineIfDocumentRequest(rec2);

                                    onRedirectDetectedAndBlocked?.Invoke(statCode, location);

                                    await _page.Client.SendAsync("Fetch.failRequest", new
                                    {
                                        requestId,
                                        errorReason = "Aborted"
                                    }, waitForCallback: true).ConfigureAwait(false);
                                }
                                else
                                {
                                    // A non-redirect main document is recorded under the Fetch id
                                    // if needed and then released to load normally.
                                    var rec = _map.GetOrAdd(requestId!, id => new NetworkRequestRecord { RequestId = id });
                                    DetermineIfDocumentRequest(rec);
                                    await ContinueFetchRequestAsync(requestId!).ConfigureAwait(false);
                                }
                            }

                            break;
                        }
                }

            } catch {}

            

        }
    }

    /// <summary>
    /// Used for every paused request that is passed through unchanged.
    /// </summary>
    private async Task ContinueFetchRequestAsync(string requestId) => await _page.Client.SendAsync("Fetch.continueRequest", new { requestId }).ConfigureAwait(false);

    /// <summary>
    /// Clears before filling, so the dictionary ends up holding exactly this event's headers. Array
    /// values are joined, so ["a","b"] becomes "a, b"; non-string values keep their raw JSON text,
    /// and null becomes empty. Because callers pass case-insensitive dictionaries, names that
    /// differ only by case collapse to the last value.
    /// </summary>
    private static void PopulateHeaders(IDictionary<string, string> headers, JsonElement element)
    {
        headers.Clear();
        if (element.TryGetProperty("headers", out var headersEl) && headersEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var header in headersEl.EnumerateObject())
            {
                // CDP values can be strings or arrays
                var val = header.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", header.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString()))
                    : header.Value.ValueKind == JsonValueKind.String ? header.Value.GetString() : header.Value.ToString();

                headers[header.Name] = val ?? string.Empty;
            }
        }
    }

    private void DetermineIfDocumentRequest(NetworkRequestRecord record)
    {
        record.IsDocumentRequest ??= string.Equals(_uri.AbsoluteUri, record.Url, StringComparison.Ordinal);
    }

    /// <summary>
    /// Snapshot current records (thread-safe).
    /// </summary>
    public IReadOnlyCollection<NetworkRequestRecord> GetSnapshot() => _map.Values.ToArray();

    /// <summary>
    /// Unsubscribing first stops new messages from being processed, although tasks already started
    /// can still run. The map is then cleared, so a snapshot must be taken before disposal. Errors
    /// from disabling interception are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_handler != null)
            _page.Client.MessageReceived -= _handler;

        _map.Clear();

        try { await _page.DisableDocumentResponseInterceptionAsync().ConfigureAwait(false); }
        catch { }

        await DisablePageAsync().ConfigureAwait(false);
    }

    private async Task EnablePageAsync()
    {
        try
        {
            // If this fails, the flag stays false and frameRequestedNavigation events are not
            // received, so only server-side redirects are detected.
            await _page.Client.SendAsync("Page.enable").ConfigureAwait(false);
            _enabledPage = true;
        }
        catch { }
    }

    private async Task DisablePageAsync()
    {
        // The Page domain is left enabled so the audited page is not disrupted.
        _ = _enabledPage;
        await Task.CompletedTask.ConfigureAwait(false);
    }

 
    private async Task EnableFetchAsync()
    {
        try
        {
            // If interception cannot be enabled, no Fetch.requestPaused events arrive and 3xx
            // document responses are not blocked, while the Network events are still recorded.
            await _page.EnableDocumentResponseInterceptionAsync().ConfigureAwait(false);
        }
        catch { /* optional; continue for other resources */ }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a number, so absent CDP fields become
    /// null instead of throwing.
    /// </summary>
    private static double? ReadDouble(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    // requestWillBeSent.request.initialPriority / isLinkPreload.
    internal static void ReadRequestPriority(NetworkRequestRecord record, JsonElement request)
    {
        // Each field is written only when present with the expected kind, so values from an
        // earlier event survive when a later one omits them.
        if (request.TryGetProperty("initialPriority", out var prioEl) && prioEl.ValueKind == JsonValueKind.String)
            record.InitialPriority = prioEl.GetString();
        if (request.TryGetProperty("isLinkPreload", out var lpEl) &&
            lpEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
            record.IsLinkPreload = lpEl.GetBoolean();
    }

    // requestWillBeSent: frameId, renderBlockingBehavior, wall-clock timestamp, initiator stack top.
    internal static void ReadRequestWillBeSent(NetworkRequestRecord record, JsonElement messageData)
    {
        if (messageData.TryGetProperty("frameId", out var fidEl) && fidEl.ValueKind == JsonValueKind.String)
            record.FrameId = fidEl.GetString();
        if (messageData.TryGetProperty("renderBlockingBehavior", out var rbEl) && rbEl.ValueKind == JsonValueKind.String)
            record.RenderBlockingBehavior = rbEl.GetString();
        // Assigned every time, so a later event without a timestamp resets it to null.
        record.RequestWillBeSentTimestamp = ReadDouble(messageData, "timestamp");

        // Initiator stack top: initiator.stack.callFrames[0].url
        if (messageData.TryGetProperty("initiator", out var initEl) && initEl.ValueKind == JsonValueKind.Object &&
            initEl.TryGetProperty("stack", out var stackEl) && stackEl.ValueKind == JsonValueKind.Object &&
            stackEl.TryGetProperty("callFrames", out var framesEl) && framesEl.ValueKind == JsonValueKind.Array &&
            framesEl.GetArrayLength() > 0 &&
            framesEl[0].TryGetProperty("url", out var frameUrlEl) && frameUrlEl.ValueKind == JsonValueKind.String)
        {
            var topUrl = frameUrlEl.GetString();
            // An empty URL from the top call frame is stored as null.
            record.InitiatorStackTopUrl = string.IsNullOrEmpty(topUrl) ? null : topUrl;
        }
    }

    // loadingFinished.timestamp. First LOAD event wins (redirect chains repeat requestId).
    internal static void ReadLoadingEnd(NetworkRequestRecord record, JsonElement messageData) =>
        record.LoadingFinishedTimestamp ??= ReadDouble(messageData, "timestamp");

    // loadingFailed.blockedReason (csp / mixed-content / ...).
    internal static void ReadLoadingFailed(NetworkRequestRecord record, JsonElement messageData)
    {
        // Only string values are stored; a failure without a blocked reason leaves any earlier
        // value in place.
        if (messageData.TryGetProperty("blockedReason", out var brEl) && brEl.ValueKind == JsonValueKind.String)
            record.BlockedReason = brEl.GetString();
    }

    // resourceChangedPriority.newPriority - the priority Chrome settles on.
    internal static void ReadChangedPriority(NetworkRequestRecord record, JsonElement messageData)
    {
        // Overwritten on every change event, so the last priority reported wins.
        if (messageData.TryGetProperty("newPriority", out var npEl) && npEl.ValueKind == JsonValueKind.String)
            record.FinalPriority = npEl.GetString();
    }

    // responseReceived: response.protocol + response.timing.
    internal static void ReadResponseProtocolAndTiming(NetworkRequestRecord record, JsonElement response)
    {
        if (response.TryGetProperty("protocol", out var protoEl) && protoEl.ValueKind == JsonValueKind.String)
            record.Protocol = protoEl.GetString();

        // Without a timing object, the protocol is still stored, but any timing values from an
        // earlier response are kept.
        if (!response.TryGetProperty("timing", out var timingEl) ||
            timingEl.ValueKind != JsonValueKind.Object)
            return;

        // Each timing field is assigned and becomes null when missing. In CDP, requestTime is a
        // base time and the other fields are offsets from it.
        record.RequestTime = ReadDouble(timingEl, "requestTime");
        record.DnsStart = ReadDouble(timingEl, "dnsStart");
        record.DnsEnd = ReadDouble(timingEl, "dnsEnd");
        record.ConnectStart = ReadDouble(timingEl, "connectStart");
        record.ConnectEnd = ReadDouble(timingEl, "connectEnd");
        record.SslStart = ReadDouble(timingEl, "sslStart");
        record.SslEnd = ReadDouble(timingEl, "sslEnd");
        record.SendStart = ReadDouble(timingEl, "sendStart");
        record.SendEnd = ReadDouble(timingEl, "sendEnd");
        record.ReceiveHeadersStart = ReadDouble(timingEl, "receiveHeadersStart");
        record.ReceiveHeadersEnd = ReadDouble(timingEl, "receiveHeadersEnd");
    }
}
