using System.Collections.Concurrent;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// What a crawl's navigations learned about its API endpoints: an endpoint that was still open
/// when the render wait hit its ceiling, and never once completed, is known never to complete,
/// so later navigations stop waiting for it.
/// </summary>
public sealed class RenderWaitLedger
{
	/// <summary>Times an endpoint must be seen open at the ceiling before it is given up on.</summary>
	private const int OpenAtCeilingLimit = 2;

	private readonly ConcurrentDictionary<string, Tally> _endpoints = new(StringComparer.Ordinal);

	/// <summary>An endpoint's identity: host, port and path, without the query that varies per call.</summary>
	public static string EndpointKey(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
			return url;

		return uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath;
	}

	public void RecordCompleted(string? endpointKey, TimeSpan elapsed)
	{
		if (endpointKey is null)
			return;

		var tally = _endpoints.GetOrAdd(endpointKey, _ => new Tally());
		Interlocked.Increment(ref tally.Completed);
	}

	public void RecordOpenAtCeiling(string? endpointKey)
	{
		if (endpointKey is null)
			return;

		var tally = _endpoints.GetOrAdd(endpointKey, _ => new Tally());
		Interlocked.Increment(ref tally.OpenAtCeiling);
	}

	public bool IsKnownNeverToComplete(string endpointKey)
		=> _endpoints.TryGetValue(endpointKey, out var tally)
		   && Volatile.Read(ref tally.Completed) == 0
		   && Volatile.Read(ref tally.OpenAtCeiling) >= OpenAtCeilingLimit;

	private sealed class Tally
	{
		public int Completed;
		public int OpenAtCeiling;
	}
}
