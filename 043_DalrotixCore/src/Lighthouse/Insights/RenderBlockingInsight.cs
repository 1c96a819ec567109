using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// The <c>render-blocking-insight</c> audit: requests Chrome classified as
/// render-blocking that had not finished after the page's first paint. Driven by the
/// network log.
/// </summary>
internal static class RenderBlockingInsight
{
	/// <summary>
	/// The savings cut-off: a request that took less time than this is given no
	/// savings.
	/// </summary>
	internal const int MinimumWastedMs = 50;

	/// <summary>
	/// The render-blocking requests the page load was held up by, in the order the
	/// network log recorded them.
	/// </summary>
	/// <remarks>
	/// The document itself is skipped, as is any request from another frame. A request
	/// with a render-blocking behaviour is judged on it; one without is judged on its
	/// response entry's render-blocking status. A request that finished after the first
	/// paint did not hold it up and is left out.
	/// </remarks>
	internal static List<NetworkRequestRecord> Find(
		IReadOnlyCollection<NetworkRequestRecord>? requests,
		NetworkRequestRecord? document,
		IReadOnlyDictionary<string, EntryItem>? entries,
		bool firstPaintSought,
		double? firstPaintMs)
	{
		var blocking = new List<NetworkRequestRecord>();

		// With the first-paint gate sought but its timestamp lost, the ordering test
		// below cannot be evaluated.
		if (requests is null || firstPaintSought && firstPaintMs is null)
			return blocking;

		var frameId = document?.FrameId;
		var documentStart = document?.RequestWillBeSentTimestamp;
		foreach (var request in requests)
		{
			if (request is null || ReferenceEquals(request, document))
				continue;

			// Requests are kept from all frames when the document has no frame id.
			if (frameId is not null && !string.Equals(request.FrameId, frameId, StringComparison.Ordinal))
				continue;

			// A known behaviour is judged alone here; the entry status is consulted only when the
			// behaviour is null.
			if (request.RenderBlockingBehavior is not null && !IsRenderBlocking(request, null))
				continue;

			// The monitoring client records request and response events as separate
			// rows, so the response entry carries the classification the request row
			// may lack.
			EntryItem? entry = null;
			if (request.RequestId is not null)
				entries?.TryGetValue(request.RequestId, out entry);

			// With no behaviour, only an explicit blocking classification counts.
			if (request.RenderBlockingBehavior is null
				&& !IsRenderBlocking(request, entry?.RenderBlockingStatus))
			{
				continue;
			}

			// A request that finished after the first paint did not hold it up. Where
			// the finish cannot be timed the request is kept.
			if (firstPaintMs is not null)
			{
				var end = FinishMs(request, entry, documentStart);
				// A finish exactly at the first paint still counts as blocking.
				if (end is not null && end.Value > firstPaintMs.Value)
					continue;
			}

			blocking.Add(request);
		}

		return blocking;
	}

	/// <summary>
	/// Whether Chrome classified the request as render-blocking. Without a
	/// render-blocking behaviour, <paramref name="renderBlockingStatus"/> decides.
	/// </summary>
	internal static bool IsRenderBlocking(NetworkRequestRecord request, string? renderBlockingStatus)
	{
		switch (request.RenderBlockingBehavior)
		{
			case "Blocking":
				return true;

			// An in-body parser-blocking request counts at very high priority, or at
			// high priority when it is a script.
			case "InBodyParserBlocking":
				// Requests with null priority, or "High" on anything but a script, do not count.
				var priority = request.FinalPriority ?? request.InitialPriority;
				return priority == "VeryHigh"
					|| priority == "High" && string.Equals(request.ResourceType, "Script", StringComparison.Ordinal);

			case null:
				// Status is compared ignoring case, so "Blocking" and "blocking" both match.
				return string.Equals(renderBlockingStatus, "blocking", StringComparison.OrdinalIgnoreCase);

			default:
				return false;
		}
	}

	/// <summary>
	/// When the resource finished: the entry's response end when one was recorded, and
	/// otherwise the request's finish - or its start where it never finished - in
	/// milliseconds from the document's start. <c>null</c> when neither can be timed.
	/// </summary>
	static double? FinishMs(NetworkRequestRecord request, EntryItem? entry, double? documentStart)
	{
		// The entry's end is taken as already in milliseconds on the document's clock and is used
		// as is.
		if (entry?.TimingResponseEnd is { } eventEnd)
			return eventEnd;

		// A request that never finished is timed by its start, which is earlier, so it is more
		// likely to stay before first paint.
		if (documentStart is { } start
			&& (request.LoadingFinishedTimestamp ?? request.RequestWillBeSentTimestamp) is { } end)
			{
				return (end - start) * 1000;
			}

		return null;
	}

	/// <summary>
	/// Finds the page's render-blocking requests off its Chrome session and keeps them
	/// on the crawled page.
	/// </summary>
	internal static void BindPage(CrawledPage crawledPage, ChromeSessionResponse chromeSessionResponse)
	{
		var paint = chromeSessionResponse.WindowPerformance;
		crawledPage.RenderBlockingRequests = Find(
			chromeSessionResponse.NavigationResponse?.Timings,
			chromeSessionResponse.UrlEntry?.NetworkRequestRecord,
			chromeSessionResponse.Entries,
			paint?.FirstPaintSought ?? false,
			paint?.FirstPaint);
	}

	/// <summary>
	/// Fills <see cref="UrlResource.RenderBlockingRequests"/> and
	/// <see cref="UrlResource.RenderBlockingSavings"/>, and sets
	/// <see cref="Resource.PotentialRenderBlockingSavings"/> on each stylesheet, script
	/// and blocking resource - to the request's time where it reaches
	/// <see cref="MinimumWastedMs"/>, and to <c>0</c> otherwise.
	/// </summary>
	internal static void Apply(CrawledPage crawledPage, UrlResource urlResource)
	{
		// A null list means nothing was bound, which differs from an empty list: an empty list
		// stays empty and is not rebuilt.
		var blocking = crawledPage.RenderBlockingRequests ?? FromResourceRows(urlResource.Resources);

		urlResource.RenderBlockingRequests = blocking.Count;
		urlResource.RenderBlockingSavings = 0;

		foreach (var request in blocking)
		{
			// Requests under 50 ms add nothing; a 49.6 ms request stays out even though it would
			// round to 50.
			if (request.TotalDurationMs is { } wastedMs && wastedMs >= MinimumWastedMs)
				urlResource.RenderBlockingSavings += (int)Math.Round(wastedMs, 0, MidpointRounding.AwayFromZero);
		}

		if (urlResource.Resources is null)
			return;

		foreach (var resource in urlResource.Resources)
		{
			if (resource is null)
				continue;

			var entry = resource.ChromeRequestEntry;

			var networkRecord = entry?.NetworkRequestRecord;
			var blocks = blocking.Count > 0
				&& networkRecord is not null
				&& MayBeBlocking(networkRecord, entry!)
				&& Contains(blocking, networkRecord);

			// Every stylesheet and script is judged as well as every blocking request;
			// it gets no savings unless its time is counted below.
			if (blocks || resource.Source is UriSource.StyleSheet or UriSource.Javascript)
				resource.PotentialRenderBlockingSavings = 0;

			// The unrounded time is stored on the resource, while the page total adds rounded
			// values.
			if (blocks && networkRecord!.TotalDurationMs is { } wastedMs && wastedMs >= MinimumWastedMs)
				resource.PotentialRenderBlockingSavings = wastedMs;
		}
	}

	/// <summary>
	/// The blocking list rebuilt off resource rows when the crawled page carries none.
	/// </summary>
	static List<NetworkRequestRecord> FromResourceRows(IList<Resource>? resources)
	{
		var blocking = new List<NetworkRequestRecord>();
		if (resources is null)
			return blocking;

		foreach (var resource in resources)
		{
			var entry = resource?.ChromeRequestEntry;
			var record = entry?.NetworkRequestRecord;
			if (record is not null && IsRenderBlocking(record, entry!.RenderBlockingStatus))
				blocking.Add(record);
		}

		return blocking;
	}

	/// <summary>
	/// Whether Chrome's classification leaves the request able to block: not when it is
	/// classified non-blocking, and without a classification only when the entry
	/// carries a render-blocking status.
	/// </summary>
	static bool MayBeBlocking(NetworkRequestRecord request, EntryItem entry) => request.RenderBlockingBehavior switch
	{
		"NonBlocking" or "NonBlockingDynamic" or "PotentiallyBlocking" => false,
		null => entry.RenderBlockingStatus is not null,
		_ => true,
	};

	/// <summary>
	/// Matching is by reference, so only the exact record found for the page counts.
	/// </summary>
	static bool Contains(List<NetworkRequestRecord> blocking, NetworkRequestRecord request)
	{
		foreach (var candidate in blocking)
		{
			if (ReferenceEquals(candidate, request))
				return true;
		}

		return false;
	}
}
