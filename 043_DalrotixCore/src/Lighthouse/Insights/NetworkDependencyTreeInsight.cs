using System.Collections.Generic;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// The <c>network-dependency-tree-insight</c> audit: measures how long the chain of
/// dependencies Chrome must fetch to render the page is, and records any
/// <c>&lt;link rel="preconnect"&gt;</c> the page declares.
/// </summary>
/// <remarks>
/// Lighthouse connects two back-ends that Dalrotix keeps apart, so the audit is
/// reconstructed rather than ported: the critical-path walk is Lighthouse's
/// `critical-request-chains` (the driver side, which Dalrotix does not have), and the
/// audit that consumes it is `network-dependency-tree-insight`.
/// </remarks>
public static class NetworkDependencyTreeInsight
{
	/// <summary>
	/// Lighthouse's "Too many preconnect links" bar - more than four the audit warns.
	/// It is a warning, not a fail, so it produces no opportunity.
	/// </summary>
	public const int TooManyPreconnectsThreshold = 4;

	/// <summary>
	/// The resource types the critical walk ignores. Lighthouse's list is
	/// <c>['Image', 'XHR', 'Fetch', 'EventSource']</c>.
	/// </summary>
	static readonly HashSet<string> NonCriticalResourceTypes = new(StringComparer.Ordinal)
		{ "Image", "XHR", "Fetch", "EventSource" };

	/// <summary>
	/// The priorities Lighthouse counts as part of the critical walk.
	/// </summary>
	static readonly HashSet<string> HighPriorities = new(StringComparer.Ordinal)
		{ "VeryHigh", "High", "Medium" };

	/// <summary>
	/// The render-blocking behaviours Lighthouse treats as blocking for the critical
	/// walk. A <c>null</c> behaviour means the request carried no classification,
	/// which Lighthouse reads the same way - as non-blocking.
	/// </summary>
	static readonly HashSet<string> NonRenderBlocking = new(StringComparer.Ordinal)
		{ "NonBlocking", "NonBlockingDynamic", "PotentiallyBlocking" };

	/// <summary>
	/// The depth and end time a request resolved to while the path back from it is
	/// being walked. <paramref name="EndSeconds"/> is a monotonic CDP timestamp; the
	/// wall-clock times the trace carries are not on the capture and are not needed.
	/// </summary>
	readonly record struct ChainEnd(int Depth, double? EndSeconds, bool Broken);

	/// <summary>
	/// An HTTP(S) request that took part in the page load. Lighthouse's chains are
	/// built from the rows <c>NetworkRecorder</c> handed to the graph, which is the
	/// network log and nothing else, so <c>data:</c> and <c>blob:</c> URLs fall away
	/// here rather than in the graph's node construction as Lighthouse lets them.
	/// </summary>
	static bool IsNetworkRequest(NetworkRequestRecord request) =>
		request.Url is not null
		&& !request.Url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
		&& !request.Url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Whether a request belongs on the walk Lighthouse measures.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Lighthouse reads <c>priority</c> from the request and falls back to
	/// <c>initialPriority</c>, and checks that against the set with <c>includes</c>
	/// rather than <c>==</c>, so a page's root request - whose priority Chrome leaves
	/// unset - passes on <c>initialPriority</c> alone. Since Chrome 72, CDP's
	/// <c>initialPriority</c> is Lighthouse's <c>finalPriority</c>; Dalrotix's
	/// <see cref="NetworkRequestRecord.InitialPriority"/> is that value too.
	/// <see cref="NetworkRequestRecord.FinalPriority"/> is Dalrotix's own client
	/// tracking and is null on some recordings, so it is read first and
	/// <see cref="NetworkRequestRecord.InitialPriority"/> is the fallback.
	/// </para>
	/// <para>
	/// Dalrotix does not record whether a request preceded DOMContentLoaded.
	/// Lighthouse's condition is that OR right side - everything after
	/// <c>renderBlocking != 'non-blocking'</c> - so nulling the two left operands means
	/// the predicate stands on the right alone.
	/// </para>
	/// </remarks>
	public static bool IsCritical(NetworkRequestRecord request, NetworkRequestRecord document, string? mainFrameId)
	{
		// The document is the walk's starting node, and Chrome reports nothing for it:
		// the one request it is answered with is de-duplicated, so Dalrotix's document
		// request is synthesised (`Document` type, id = URL, rendering hints unset) and
		// would otherwise fail here - `Document` is excluded, its hints are null, and on
		// some recordings `initialPriority` is unset too - and the walk would drop
		// itself.
		if (ReferenceEquals(request, document) || document is not null && request.RequestId is not null && string.Equals(request.RequestId, document.RequestId, StringComparison.Ordinal))
			return true;

		// A link preload is never critical, even when its priority or behaviour would otherwise
		// pass below.
		if (request.IsLinkPreload == true)
			return false;

		// A Document from any frame but the main one is an iframe; a null mainFrameId matches only
		// a request whose FrameId is also null.
		var isDocumentSubFrame = string.Equals(request.ResourceType, "Document", StringComparison.Ordinal) &&
			!string.Equals(request.FrameId, mainFrameId, StringComparison.Ordinal);

		if (request.ResourceType is not null && NonCriticalResourceTypes.Contains(request.ResourceType)
			|| isDocumentSubFrame
			|| request.MimeType?.StartsWith("image/", StringComparison.Ordinal) == true)
		{
			return false;
		}

		// A request with no initiator URL, such as a parser or preload initiator, cannot be placed
		// on a chain and is dropped before priority is read.
		if (string.IsNullOrEmpty(InitiatorUrl(request)))
			return false;

		// Lighthouse's `priority || initialPriority`, checked with `includes` - CDP's
		// `initialPriority` is Lighthouse's `finalPriority`, so `InitialPriority` is the
		// fallback and covers a recording that never reported a final one.
		var priority = request.FinalPriority ?? request.InitialPriority;
		// Matching is exact and case-sensitive, so "Low", "VeryLow" or an unknown spelling falls
		// out here.
		var isHighPriority = priority is not null && HighPriorities.Contains(priority);

		// A null behaviour fails this test, so such a request passes only on priority.
		var hasRenderBlockingBehavior = request.RenderBlockingBehavior is { } behaviour
			&& !NonRenderBlocking.Contains(behaviour);

		return isHighPriority || hasRenderBlockingBehavior;
	}

	/// <summary>
	/// The URL an initiator chain is attributed to, following Lighthouse's
	/// <c>Util.getInitiatorUrl</c>: the initiator's <c>url</c> when it has one, and the
	/// top of its <c>stack</c> otherwise. A <c>parser</c> or <c>preload</c> initiator
	/// carries neither and, like a document, so carries no chain.
	/// </summary>
	public static string? InitiatorUrl(NetworkRequestRecord request) =>
		!string.IsNullOrEmpty(request.InitiatorUrl)
			? request.InitiatorUrl
			: request.InitiatorStackTopUrl;

	/// <summary>
	/// Walks every critical request back to the document and records the deepest
	/// chain, the latest chain end relative to the document's start, and how many
	/// requests were critical. A chain two or more requests deep fails the audit.
	/// </summary>
	public static CriticalChainResult BuildCriticalChains(
		IReadOnlyCollection<NetworkRequestRecord>? requests,
		NetworkRequestRecord? document,
		string? mainFrameId)
	{
		// Depth 0, no time, zero critical requests and Fail false is the result for missing input.
		var result = new CriticalChainResult();
		if (requests is null || document is null)
			return result;

		// A URL requested more than once cannot name a single initiator, so it maps to
		// nothing and its dependants fall back to the document.
		var byUrl = new Dictionary<string, NetworkRequestRecord?>(requests.Count, StringComparer.Ordinal);
		// Null rows are skipped here and again in the walk below, so they never count as critical.
		foreach (var request in requests)
		{
			if (request?.Url is not null)
				byUrl[request.Url] = byUrl.ContainsKey(request.Url) ? null : request;
		}

		// Keyed by reference, so two records with equal fields stay separate nodes.
		var chains = new Dictionary<NetworkRequestRecord, ChainEnd>(ReferenceEqualityComparer.Instance);
		var documentStart = StartSeconds(document);
		var criticalRequests = 0;
		foreach (var request in requests)
		{
			if (request is null || !IsNetworkRequest(request) || !IsCritical(request, document, mainFrameId))
				continue;

			// Counted before the walk, so a request whose chain breaks further up still counts as
			// critical.
			criticalRequests++;
			// A null chain means some request on the way back was not critical; it adds nothing to
			// depth or time.
			if (Chain(request, document, mainFrameId, byUrl, chains) is not { } chain)
				continue;

			if (chain.Depth > result.LongestChainDepth)
				result.LongestChainDepth = chain.Depth;

			// Chains with no finish time, or a document with no start time, add depth but no
			// milliseconds.
			if (chain.EndSeconds is { } end && documentStart is { } start)
			{
				// A chain ending at 12.35 s after a document start of 12.10 s gives (12.35 -
				// 12.10) * 1000 = 250 ms.
				var chainMs = (end - start) * 1000;
				// The MinValue floor lets the first timed chain win even when its time is
				// negative.
				if (chainMs > (result.LongestChainMs ?? double.MinValue))
					result.LongestChainMs = chainMs;
			}
		}

		result.CriticalRequests = criticalRequests;
		// Depth counts the document itself, so 2 means the document plus at least one dependant.
		result.Fail = result.LongestChainDepth >= 2;
		return result;
	}

	/// <summary>
	/// The chain from the document down to <paramref name="request"/>, or <c>null</c>
	/// when a request on the way back is not critical. Every request walked is
	/// remembered in <paramref name="chains"/>, broken or not, so each is walked once.
	/// </summary>
	static ChainEnd? Chain(
		NetworkRequestRecord request,
		NetworkRequestRecord document,
		string? mainFrameId,
		Dictionary<string, NetworkRequestRecord?> byUrl,
		Dictionary<NetworkRequestRecord, ChainEnd> chains)
	{
		// Collected from the request back towards the document, so depths are assigned in reverse
		// below.
		var path = new List<NetworkRequestRecord>();
		var current = request;
		ChainEnd? known = null;
		var visited = new HashSet<NetworkRequestRecord>(ReferenceEqualityComparer.Instance);
		while (true)
		{
			// A request already resolved, by this walk or an earlier one, ends the climb and lends
			// its depth.
			if (chains.TryGetValue(current, out var end))
			{
				known = end;
				break;
			}

			// A loop in the initiators is cut by going straight to the document.
			if (!visited.Add(current))
			{
				current = document;
				continue;
			}

			if (!IsNetworkRequest(current) || !IsCritical(current, document, mainFrameId))
			{
				// Everything collected so far hangs off a non-critical request, so it is
				// remembered as broken and not walked again.
				MarkBroken(path, chains);
				return null;
			}

			path.Add(current);
			// The document ends every complete chain; it is counted in the path and has no parent.
			if (ReferenceEquals(current, document))
				break;

			current = Parent(current, document, byUrl);
		}

		// Reaching a request already marked broken breaks this path too.
		if (known is { Broken: true })
		{
			MarkBroken(path, chains);
			return null;
		}

		// Depth continues from the resolved request: reaching a depth-2 node from three new
		// requests gives them 3, 4 and 5, and the starting request takes 5.
		var depth = known?.Depth ?? 0;
		for (var i = path.Count - 1; i >= 0; i--)
		{
			depth++;
			var step = path[i];
			chains[step] = new ChainEnd(depth, EndSeconds(step), false);
		}

		// The starting request is always the first entry in the path, so it was written just
		// above.
		return chains[request];
	}

	/// <summary>
	/// Depth 0 and no end time mark a broken entry; only the Broken flag is read back.
	/// </summary>
	static void MarkBroken(List<NetworkRequestRecord> path, Dictionary<NetworkRequestRecord, ChainEnd> chains)
	{
		foreach (var request in path)
			chains[request] = new ChainEnd(0, null, true);
	}

	/// <summary>
	/// The request the one being walked from is reached through: the resource that
	/// initiated it when it has one, and the document otherwise. Lighthouse derives
	/// this from its dependency graph - <c>initiator</c> edges first, then a
	/// <c>preloadedBy</c> edge - and both of those are dropped at serialisation, so the
	/// edge that survives is the one Lighthouse's own fallback adds: the document is the
	/// parent of anything still without one at the end.
	/// </summary>
	static NetworkRequestRecord Parent(
		NetworkRequestRecord request,
		NetworkRequestRecord document,
		Dictionary<string, NetworkRequestRecord?> byUrl)
	{
		var initiatorUrl = InitiatorUrl(request);
		// A URL that was requested more than once maps to null and so falls through to the
		// document.
		if (initiatorUrl is not null
			&& byUrl.TryGetValue(initiatorUrl, out var initiator)
			&& initiator is not null
			&& !ReferenceEquals(initiator, request)

			// The initiator must have been able to block this request, which any request
			// that started before it did not. Chrome does not reliably report the
			// causality itself - an image preloaded from HTTP headers carries
			// `initiator: preload` even where it is hinted from the document - and the
			// graph declares an edge only on an `initiator` or a `preloadedBy`, which are
			// precisely what these two clocks can settle.
			&& StartSeconds(initiator) is { } parentStart
			&& StartSeconds(request) is { } requestStart
			&& parentStart <= requestStart)
		{
			// When either start time is missing the edge cannot be checked, and the document is
			// the parent.
			return initiator;
		}

		return document;
	}

	/// <summary>
	/// When the request left the browser: <c>requestWillBeSent</c>, the monotonic start
	/// the graph orders its nodes by. <c>requestTime</c> is the trace's wall-clock stamp
	/// and is not monotonic, so it is the fallback for a request that never reported one
	/// rather than the preferred value.
	/// </summary>
	static double? StartSeconds(NetworkRequestRecord request) =>
		request.RequestWillBeSentTimestamp ?? request.RequestTime;

	/// <summary>
	/// When the request ended: <c>loadingFinished</c>, the monotonic base of the chain's
	/// own end time. Lighthouse uses the trace's <c>responseReceived.end</c>, which the
	/// driver's <c>TraceManager</c> takes as the request's <c>finished</c> - the two
	/// differ only over the gap between <c>loadingFinished</c> and when CDP emitted that
	/// event, and the chain's end time only orders chains against each other.
	/// </summary>
	static double? EndSeconds(NetworkRequestRecord request) => request.LoadingFinishedTimestamp;

	// ---------------------------------------------------------------------------------
	// Preconnects
	// ---------------------------------------------------------------------------------

	/// <summary>
	/// The origins a page preconnects to, and the ones that then carry nothing -
	/// Lighthouse's <c>unusedPreconnectedOrigins</c>.
	/// </summary>
	/// <remarks>
	/// One expected difference: Lighthouse reads each declaration's <c>crossorigin</c>
	/// and reserves the named origin - a preconnect without CORS authorises a
	/// credential-less request only, which <c>anonymous</c> requests and <c>use-credentials</c>
	/// requests do not match. A preconnected origin with no credentialed request of the
	/// matching mode against it is wasted even though Dalrotix would find it used.
	/// Wording needs Lighthouse's I18n strings, which Dalrotix does not port.
	/// </remarks>
	/// <remarks>
	/// Preconnects come from every <c>&lt;link rel="preconnect"&gt;</c> and every
	/// <c>Link: rel=preconnect</c> response header (RFC 8288). Requests
	/// come off the visit's network log. Origins are compared by <em>security origin</em>
	/// - scheme, host and port - on both sides, so the path and
	/// query of a resource on a preconnected origin count as use.
	/// </remarks>
	public static PreconnectResult Preconnects(
		IEnumerable<string>? linkHrefs,
		string? linkHeader,
		System.Uri? pageUri,
		IReadOnlyCollection<NetworkRequestRecord>? requests)
	{
		// Requests on non-HTTP(S) URLs, including data: and blob:, give no origin and so never
		// mark one as used.
		var used = new HashSet<string>(StringComparer.Ordinal);
		foreach (var request in requests ?? [])
		{
			var origin = SecurityOrigin(request?.Url, pageUri);
			if (origin is not null)
				used.Add(origin);
		}

		var result = new PreconnectResult();
		// HTML and header declarations are not merged, so one origin declared in both places
		// counts twice in both totals.
		foreach (var href in (linkHrefs ?? []).Concat(PreconnectUrlsFromLinkHeader(linkHeader)))
		{
			// Every declaration is counted, including duplicates and ones that cannot be parsed.
			result.PreconnectedOrigins++;

			// A declaration whose URL cannot be read back as an origin was not matched -
			// Lighthouse's `new URL(domain.href)` throws on it, which sits outside its
			// `include: true` try block and fails the audit rather than dropping the
			// declaration - so it is counted as unused rather than skipped.
			var origin = SecurityOrigin(href, pageUri);
			if (origin is null || !used.Contains(origin))
				result.UnusedPreconnects++;
		}

		return result;
	}

	/// <summary>
	/// The preconnect targets a <c>Link</c> response header declares - every
	/// <c>&lt;URI-Reference&gt;</c> carrying a <c>rel=preconnect</c> parameter (RFC
	/// 8288). The quoted-string form of <c>rel</c> is read as well.
	/// </summary>
	public static IEnumerable<string> PreconnectUrlsFromLinkHeader(string? linkHeader)
	{
		if (string.IsNullOrEmpty(linkHeader))
			yield break;

		// Splitting on newlines covers header values that were joined line by line.
		foreach (var line in linkHeader.Split('\n'))
		{
			var start = 0;
			while (start < line.Length)
			{
				// Each pass reads one link-value: from the first '>' onwards up to the next comma,
				// which also lets a comma inside the URL itself pass through.
				var close = line.IndexOf('>', start);
				if (close == -1)
					break;

				var comma = line.IndexOf(',', close);
				var end = comma != -1 ? comma : line.Length;
				// A stray prefix before '<' makes the part fail its first-character check, so that
				// value is dropped.
				var url = PreconnectUrlFromLinkHeaderPart(line[start..end].Trim());
				// When there is no comma, start moves past the line length and ends the loop.
				start = end + 1;

				if (url is not null)
					yield return url;
			}
		}
	}

	static string? PreconnectUrlFromLinkHeaderPart(string part)
	{
		if (part.Length == 0)
			return null;

		var close = part.IndexOf('>', StringComparison.Ordinal);
		if (part[0] != '<' || close == -1)
			return null;

		var url = part[1..close].Trim();
		if (url.Length == 0)
			return null;

		foreach (var parameter in part[(close + 1)..].Split(';'))
		{
			var trimmed = parameter.Trim();
			var split = trimmed.IndexOf('=', StringComparison.Ordinal);
			if (split == -1)
				continue;

			var name = trimmed[..split].Trim();
			var value = trimmed[(split + 1)..].Trim();
			// A quoted value loses its quotes, so rel="preconnect" and rel=preconnect read the
			// same.
			if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
				value = value[1..^1];

			if (name.Equals("rel", StringComparison.OrdinalIgnoreCase)
				&& string.Equals(value, "preconnect", StringComparison.Ordinal))
			{
				return url;
			}
		}

		return null;
	}

	/// <summary>
	/// The URL's security origin - <c>scheme://host:port</c> - or <c>null</c> when it is
	/// not an HTTP(S) origin, which is what both audits count.
	/// </summary>
	/// <remarks>
	/// The host is the IDNA-mapped form on both sides, read through
	/// <see cref="Uri.IdnHost"/>.
	/// </remarks>
	internal static string? SecurityOrigin(string? url, Uri? pageUri)
	{
		// Relative hrefs such as "//cdn.example" are resolved against the page; with no page URI
		// they fail and give null.
		if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(pageUri, url.Trim(), out var uri))
			return null;

		if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
			return null;

		return $"{uri.Scheme}://{uri.IdnHost}:{uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
	}

	/// <summary>
	/// Applies both audits to <paramref name="result"/>. Without a document request the
	/// critical-chain audit writes nothing.
	/// </summary>
	public static void Bind(
		PerformanceInsightsResult result,
		IReadOnlyCollection<NetworkRequestRecord>? requests,
		NetworkRequestRecord? documentRequest,
		IEnumerable<string>? preconnectHrefs,
		Uri? pageUri)
	{
		ArgumentNullException.ThrowIfNull(result, nameof(result));

		if (documentRequest is not null)
		{
			// The document's own frame is taken as the main frame for the sub-frame test.
			var chains = BuildCriticalChains(requests, documentRequest, documentRequest.FrameId);
			result.CriticalChainDepth = chains.LongestChainDepth;
			result.CriticalChainLongestMs = chains.LongestChainMs;
			result.CriticalRequests = chains.CriticalRequests;
		}

		string? linkHeader = null;
		// Header lookup depends on the comparer of the document's dictionary; a null document or
		// headers map leaves linkHeader null.
		documentRequest?.ResponseHeaders?.TryGetValue("link", out linkHeader);
		var preconnects = Preconnects(preconnectHrefs, linkHeader, pageUri, requests);
		result.PreconnectedOrigins = preconnects.PreconnectedOrigins;
		result.UnusedPreconnects = preconnects.UnusedPreconnects;
	}

	/// <summary>
	/// The page's <c>&lt;link rel="preconnect"&gt;</c> declarations. <c>rel</c> is a
	/// space-separated token list, so an <c>crossorigin preconnect</c> declaration is
	/// picked up too; <c>href</c> is entity-decoded by the parser, which is what
	/// Lighthouse gets from reading the attribute.
	/// </summary>
	public static List<string> PreconnectHrefs(IQueryableHtmlDocument? document)
	{
		var hrefs = new List<string>();
		if (document is null)
			return hrefs;

		foreach (var link in document.QuerySelectorAll("link[rel][href]"))
		{
			var rel = link.GetAttribute("rel");
			if (rel is null || !HasToken(rel, "preconnect"))
				continue;

			var href = link.GetAttribute("href");
			if (!string.IsNullOrWhiteSpace(href))
				hrefs.Add(href);
		}

		return hrefs;
	}

	static bool HasToken(string value, string token)
	{
		// These are the HTML whitespace characters that separate rel tokens.
		foreach (var part in value.Split([' ', '\t', '\n', '\r', '\f'], StringSplitOptions.RemoveEmptyEntries))
		{
			if (part.Equals(token, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Carries both audits onto the saved URL row. <c>CriticalChainLongestMs</c> is
	/// rounded like Lighthouse's audit details and the other measured timings; the count
	/// is a count, not a measured time, and is left whole.
	/// </summary>
	internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
	{
		urlResource.CriticalChainDepth = insights.CriticalChainDepth;
		// Rounding goes through the same helper as the other insights, and a null time stays null.
		urlResource.CriticalChainLongestMs = LcpBreakdownInsight.RoundMs(insights.CriticalChainLongestMs);
		urlResource.CriticalRequests = insights.CriticalRequests;
		urlResource.PreconnectedOrigins = insights.PreconnectedOrigins;
		urlResource.UnusedPreconnects = insights.UnusedPreconnects;
	}
}
