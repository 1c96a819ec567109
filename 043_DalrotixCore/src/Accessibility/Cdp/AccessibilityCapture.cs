/*
 * Builds an accessibility snapshot of a page over raw CDP. It captures a DOM snapshot, then
 * fetches the accessibility tree for the main frame and for each same-origin child frame. It then
 * describes every closed shadow host's subtree and grafts those trees into the snapshot.
 * Accessibility mode is switched on only around the AX tree requests and is switched off in a
 * `finally` under its own two-second budget. A running byte count covers every raw result read,
 * and a stopwatch that runs only around parsing and assembly supplies the reported parse time.
 * QuerySelectorAsync and OuterHtmlAsync query the live document through the same session.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using PuppeteerSharp;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Accessibility.Cdp;

/// <summary>
/// Captures the DOM snapshot and the accessibility tree over raw CDP and assembles the two into an
/// <see cref="AccessibilitySnapshot" />.
/// </summary>
internal sealed class AccessibilityCapture
{
    /// <summary>
    /// How many levels below a node a single <c>DOM.describeNode</c> call reaches.
    /// </summary>
    internal const int DescribeDepth = 24;

    /// <summary>
    /// The one CDP session that every request in this class goes through.
    /// </summary>
    private readonly ICDPSession _client;

    public AccessibilityCapture(ICDPSession client)
    {
        _client = client;
    }

    public async Task<Result> CaptureAsync(
        IReadOnlyCollection<string> computedStyles,
        SnapshotNeeds needs,
        IReadOnlyCollection<string> frameIds,
        CancellationToken cancellationToken)
    {
        // Each optional part of the snapshot is requested only when its flag is set in `needs`.
        // The Colours flag turns on both colour options.
        var snapshotResponse = await SendForRawResultAsync(
            "DOMSnapshot.captureSnapshot",
            new
            {
                computedStyles,
                includeDOMRects = needs.HasFlag(SnapshotNeeds.Rects),
                includePaintOrder = needs.HasFlag(SnapshotNeeds.PaintOrder),
                includeBlendedBackgroundColors = needs.HasFlag(SnapshotNeeds.Colours),
                includeTextColorOpacities = needs.HasFlag(SnapshotNeeds.Colours)
            },
            cancellationToken).ConfigureAwait(false);

        // Counts the raw result bytes of the snapshot, each AX tree and each describe call, and
        // feeds `Result.PayloadBytes`.
        long payloadBytes = snapshotResponse.Length;
        // The stopwatch is restarted and stopped around each parsing step, so time spent waiting
        // on Chrome is not part of `ParseMs`.
        var parse = System.Diagnostics.Stopwatch.StartNew();
        var payload = CdpPayloadReader.ReadSnapshot(snapshotResponse.Span, needs);
        parse.Stop();

        // A frame is only captured when its document made it into the snapshot.
        var capturedFrames = new HashSet<string>(from d in payload.Documents.Skip(1) select Lookup(payload, d.FrameId), StringComparer.Ordinal);
        // `sameOrigin` is indexed by document position. Document 0 is skipped here and in the
        // query below.
        var sameOrigin = SameOriginFrames.Checked(payload);
        // This query is deferred and runs only when the loop below enumerates it. Pairing each
        // document with its index keeps `sameOrigin[x.i]` aligned with that document.
        var checkedFrames = from x in payload.Documents.Select((d, i) => (d, i)).Skip(1)
                            where sameOrigin[x.i] select Lookup(payload, x.d.FrameId);

        // Every frame's nodes are collected into one list, and a single `AxStrings` instance is
        // passed to every `ReadAxTree` call.
        var axNodes = new List<AxNode>();
        var axStrings = new CdpPayloadReader.AxStrings();
        // Must run before `getFullAXTree`. The `finally` below turns the domain off again even
        // when a request fails or is cancelled.
        await _client.SendAsync("Accessibility.enable").WaitAsyncObservingAbandoned(cancellationToken).ConfigureAwait(false);
        try
        {
            // The empty id comes first, so the first request carries no `frameId` and returns the
            // main frame's tree. `Distinct` requests each frame once: documents for frames A, A
            // and B give the requests "", A and B.
            foreach (string frameId in checkedFrames.Distinct(StringComparer.Ordinal).Prepend(string.Empty))
            {
                var axResponse = await SendForRawResultAsync(
                    "Accessibility.getFullAXTree",
                    frameId.Length == 0 ? null : new { frameId },
                    cancellationToken).ConfigureAwait(false);

                payloadBytes += axResponse.Length;
                parse.Start();
                axNodes.AddRange(CdpPayloadReader.ReadAxTree(axResponse.Span, axStrings));
                parse.Stop();
            }
        }
        finally
        {
            // `DisableAccessibilityAsync` swallows its own expected failures, so an exception from
            // the loop above is not replaced.
            await DisableAccessibilityAsync().ConfigureAwait(false);
        }

        // Closed shadow trees are fetched here with describe calls and grafted into the snapshot.
        var lightTrees = new List<(NodeRef Host, DescribedNode Tree)>();
        // Closed hosts are described one after another. The lambda adds each describe result's
        // size to the captured `payloadBytes` local.
        foreach (var (host, backendNodeId) in AccessibilitySnapshot.ClosedHosts(payload))
        {
            var tree = await DescribeSubtreeAsync(backendNodeId, n => payloadBytes += n, cancellationToken).ConfigureAwait(false);
            lightTrees.Add((host, tree));
        }

        parse.Start();
        // `payload` is replaced only when at least one closed subtree was fetched.
        if (lightTrees.Count > 0)
        {
            payload = LightTreeGraft.Apply(payload, lightTrees);
        }

        // Counts requested frame ids whose document never reached the snapshot. For example,
        // frameIds {A, B, C} with only A captured gives 2. An id listed twice is counted twice.
        int notCaptured = frameIds.Count(id => !capturedFrames.Contains(id));
        var snapshot = new AccessibilitySnapshot(payload, axNodes, [.. computedStyles], notCaptured);
        parse.Stop();
        return new Result(snapshot, payloadBytes, parse.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// How long leaving accessibility mode is allowed to take.
    /// </summary>
    private static readonly TimeSpan DisableBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Selects with CSS against the live document (<c>DOM.querySelector</c>) and returns the backend
    /// node id of the first match, or <c>null</c> when nothing matches.
    /// </summary>
    public async Task<int?> QuerySelectorAsync(string selector, CancellationToken cancellationToken)
    {
        // Depth 0 is enough here, because only the root's `nodeId` is needed as the query scope.
        var root = await SendAsync("DOM.getDocument", new { depth = 0 }, cancellationToken).ConfigureAwait(false);
        int rootId = root.GetProperty("root").GetProperty("nodeId").GetInt32();

        var query = await SendAsync("DOM.querySelector", new { nodeId = rootId, selector }, cancellationToken).ConfigureAwait(false);
        int nodeId = query.GetProperty("nodeId").GetInt32();
        // In CDP, `DOM.querySelector` reports no match as `nodeId` 0.
        if (nodeId == 0)
        {
            return null;
        }

        // Translates the session-bound `nodeId` into the `backendNodeId` that the rest of this
        // class works with.
        var described = await SendAsync("DOM.describeNode", new { nodeId }, cancellationToken).ConfigureAwait(false);
        return described.GetProperty("node").GetProperty("backendNodeId").GetInt32();
    }

    /// <summary>Returns the element's outer HTML, shortened by <see cref="Truncate" />.</summary>
    public async Task<string> OuterHtmlAsync(int backendNodeId, CancellationToken cancellationToken)
    {
        var response = await SendAsync("DOM.getOuterHTML", new { backendNodeId }, cancellationToken).ConfigureAwait(false);
        // A missing `outerHTML` string is treated as empty.
        return Truncate(response.GetProperty("outerHTML").GetString() ?? string.Empty);
    }

    /// <summary>
    /// Shortens an element's markup longer than 300 characters to the element's own opening tag.
    /// </summary>
    internal static string Truncate(string html)
    {
        // Markup of up to 300 characters is returned whole. A 400-character "<div id=a>…</div>"
        // becomes "<div id=a>", and markup with no '>' is returned unchanged.
        if (html.Length <= 300)
        {
            return html;
        }

        int close = html.IndexOf('>', StringComparison.Ordinal);
        return close < 0 ? html : html[..(close + 1)];
    }

    private static string Lookup(DomSnapshotPayload payload, int index)
    {
        // An index outside the string table yields an empty string rather than throwing.
        return index < 0 || index >= payload.Strings.Length ? string.Empty : payload.Strings[index];
    }

    /// <summary>
    /// Describes the subtree under a node, describing again every element whose children were cut
    /// off by the depth limit until the tree is whole.
    /// </summary>
    private async Task<DescribedNode> DescribeSubtreeAsync(
        int backendNodeId,
        Action<long> addBytes,
        CancellationToken cancellationToken)
    {
        // The first call reaches `DescribeDepth` levels below the node. Deeper elements come back
        // with a child count but no children.
        var root = await DescribeAsync(backendNodeId, addBytes, cancellationToken).ConfigureAwait(false);

        var pending = new Stack<DescribedNode>();
        pending.Push(root);
        // Walks the tree depth-first with an explicit stack. An element (NodeType 1) that reports
        // children but has none listed was cut off, so it is described again as a new root. For a
        // 60-level chain this describes the root, level 24 and level 48.
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is { ChildNodeCount: > 0, Children.Length: 0, NodeType: 1 })
            {
                var refetched = await DescribeAsync(node.BackendNodeId, addBytes, cancellationToken).ConfigureAwait(false);
                // Only the children are taken from the refetch, so the node object already linked
                // into its parent stays in place.
                node.Children = refetched.Children;
            }
            foreach (var child in node.Children)
            {
                pending.Push(child);
            }
        }

        return root;
    }

    private async Task<DescribedNode> DescribeAsync(int backendNodeId, Action<long> addBytes, CancellationToken cancellationToken)
    {
        var response = await SendAsync("DOM.describeNode", new { backendNodeId, depth = DescribeDepth }, cancellationToken).ConfigureAwait(false);
        // Reads the raw UTF-8 bytes of the result element, so the byte count and the parser both
        // work on the JSON text itself.
        ReadOnlySpan<byte> raw = JsonMarshal.GetRawUtf8Value(response);
        addBytes(raw.Length);
        return CdpPayloadReader.ReadDescribedNode(raw);
    }

    private Task<ReadOnlyMemory<byte>> SendForRawResultAsync(string method, object? args, CancellationToken cancellationToken)
    {
        // Returns the result as raw bytes, so callers can parse the span directly and count its
        // length.
        return _client.SendForRawResultAsync(method, args).WaitAsyncObservingAbandoned(cancellationToken);
    }

    private async Task<JsonElement> SendAsync(string method, object? args, CancellationToken cancellationToken)
    {
        var response = await _client.SendAsync(method, args).WaitAsyncObservingAbandoned(cancellationToken).ConfigureAwait(false);
        // A null result or a non-object result ends the capture with the CDP method named in the
        // message.
        if (response is not { ValueKind: JsonValueKind.Object } result)
        {
            throw new InvalidOperationException($"Chrome sent no result for {method}.");
        }

        return result;
    }

    private async Task DisableAccessibilityAsync()
    {
        try
        {
            // Uses its own two-second token instead of the caller's, so the disable is still
            // attempted after the caller has cancelled.
            using var budget = new CancellationTokenSource(DisableBudget);
            await _client.SendAsync("Accessibility.disable").WaitAsyncObservingAbandoned(budget.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is PuppeteerSharp.PuppeteerException or ObjectDisposedException or OperationCanceledException or TimeoutException)
        {
            // The page may already be closed.
        }
    }

    /// <summary>
    /// `ParseMs` is the stopwatch total, and `PayloadBytes` is the sum of all raw results read
    /// during the capture.
    /// </summary>
    public sealed record Result(AccessibilitySnapshot Snapshot, long PayloadBytes, double ParseMs);
}
