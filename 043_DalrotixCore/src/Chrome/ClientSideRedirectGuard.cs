/*
 * Blocks client-side redirects of one page's main frame by pairing two DevTools protocol messages.
 * When the main frame requests a navigation, its URL goes to the detection callback and, if the
 * block predicate agrees, is remembered in a pending set. When a paused document request for that
 * frame arrives with a matching URL, it is failed as aborted; otherwise it is continued. Attach
 * wires the handler onto the page's protocol client and DisposeAsync removes it, and the pending
 * set is the only state the two message paths share.
 */
using System.Text.Json;
using PuppeteerSharp;

namespace Dalrotix.Core.Chrome;

internal sealed class ClientSideRedirectGuard : IAsyncDisposable
{
    private readonly IPage _page;
    private readonly string _mainFrameId;
    private readonly Func<string, string, bool> _shouldBlock;   // (reason, url) => block?
    private readonly Action<string, string>? _onDetected;       // (reason, url) => log / metric

    /// <summary>
    /// URLs wait here for their paused request. They match by exact ordinal string, so a URL that
    /// differs only in case or encoding will not match, and duplicates collapse into one entry.
    /// </summary>
    private readonly HashSet<string> _pendingBlock = new(StringComparer.Ordinal);
    private EventHandler<MessageEventArgs>? _cdpHandler;

    public ClientSideRedirectGuard(
        IPage page,
        string mainFrameId,
        Func<string, string, bool>? shouldBlock, // null = block everything
        Action<string, string>? onDetected
    )
    {
        _page = page;
        _mainFrameId = mainFrameId;
        // With no predicate, every detected navigation is blocked; with no callback, detection is
        // reported to a no-op.
        _shouldBlock = shouldBlock ?? ((reason, url) => true);
        _onDetected = onDetected ?? ((reason, url) => { });
    }

    public void Attach()
    {
        _cdpHandler = async (_, e) =>
        {
            // Any exception, from a missing JSON property or a failed send, is swallowed so it
            // never escapes the async event handler.
            try
            {
                switch (e.MessageID)
                {
                    case "Page.frameRequestedNavigation":
                    {
                        var p = e.MessageData.GetProperty("params");
                        // Navigations requested by child frames are ignored, so only top-level
                        // redirects are recorded.
                        if (!string.Equals(p.GetProperty("frameId").GetString(), _mainFrameId, StringComparison.Ordinal))
                            break;

                        var url = p.GetProperty("url").GetString()!;
                        // "reason" is present on newer Chrome builds; fall back if missing
                        var reason = p.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                            ? r.GetString()!
                            : "unknown";

                        _onDetected?.Invoke(reason, url);

                        if (_shouldBlock(reason, url))
                        {
                            // Locked because both message paths touch the set from protocol event
                            // callbacks.
                            lock (_pendingBlock) _pendingBlock.Add(url);
                            // The in-flight Fetch.requestPaused will tell us whether to block.
                        }

                        break;
                    }

                    case "Fetch.requestPaused":
                    {
                        var p = e.MessageData.GetProperty("params");

                        if (!string.Equals(p.GetProperty("resourceType").GetString(), "Document", StringComparison.Ordinal))
                            break;

                        // A paused request without a frameId compares as null and is skipped.
                        if (!string.Equals(p.TryGetProperty("frameId", out var f) ? f.GetString() :
                            null, _mainFrameId, StringComparison.Ordinal))
                            break;

                        var requestId = p.GetProperty("requestId").GetString()!;
                        var url = p.GetProperty("request").GetProperty("url").GetString()!;

                        bool shouldBlock;
                        // Remove both tests and consumes the entry, so one recorded navigation
                        // blocks at most one request.
                        lock (_pendingBlock) shouldBlock = _pendingBlock.Remove(url);

                        if (shouldBlock)
                        {
                            await _page.Client.SendAsync("Fetch.failRequest", new
                            {
                                requestId,
                                errorReason = "Aborted" // <= clean cancel, page stays alive
                            }).ConfigureAwait(false);
                        }
                        else
                        {
                            await _page.Client.SendAsync("Fetch.continueRequest", new { requestId })
                                       .ConfigureAwait(false);
                        }

                        break;
                    }
                }
            }
            catch { /* best effort */ }
        };

        _page.Client.MessageReceived += _cdpHandler;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the subscription is removed; entries still in the pending set are left as they are.
        if (_cdpHandler is not null)
            _page.Client.MessageReceived -= _cdpHandler;
        await Task.CompletedTask;
    }
}
