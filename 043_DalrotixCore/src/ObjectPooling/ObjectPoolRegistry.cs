using Microsoft.Extensions.ObjectPool;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Link = Dalrotix.Core.WebsiteAuditor.Links.Link;

namespace Dalrotix.Core.ObjectPooling;

/// <summary>
/// Shared pools for the whole process; MaximumRetained caps only idle objects kept for reuse, not
/// how many may be checked out at once.
/// </summary>
public static class ObjectPoolRegistry
{
	// Events are mostly truncated to 50 for client performance reasons - there is usually no discernible value to having 100 identical events 
	private static readonly DefaultObjectPoolProvider CrawledLogItemPoolProvider = new()
	{
		MaximumRetained = 50, 
	};
	
	// When extracting content, we currently parse 125 (cloud) CrawledPages at the same time, so this needs to be higher
	private static readonly DefaultObjectPoolProvider CrawledPagePoolProvider = new()
	{
		MaximumRetained = 250,
	};

	// We can stop unnecessary retention whenever storage is no longer used
	private static readonly DefaultObjectPoolProvider PageDataPoolProvider = new()
	{
		MaximumRetained = 250,
	};
	
	/// <summary>
	/// Link and URI parsing pools match the 250 cap used for pages parsed together.
	/// </summary>
	private static readonly DefaultObjectPoolProvider HtmlLinksPoolProvider = new()
	{
		MaximumRetained = 250,
	};
	
	private static readonly DefaultObjectPoolProvider UriParserResultsPoolProvider = new()
	{
		MaximumRetained = 250,
	};

	/// <summary>
	/// Sized to the crawl queue length so queued pages can all be returned without being dropped.
	/// </summary>
	private static readonly DefaultObjectPoolProvider PageToCrawlPoolProvider = new()
	{
		// Retain as many as we will kepe in the queue
		MaximumRetained = 10_000,
	};
	
	/// <summary>
	/// 25 items per page times a 5000 page limit gives the 125,000 retained cap; the same sizing is
	/// used for entry items and network records.
	/// </summary>
	private static readonly DefaultObjectPoolProvider ChromeImagePoolProvider = new()
	{
		// Retain as many as high as the CrawlPageChromeActionMaximums...
		// Common will be 25 per page, with 5000 page limit = 125,000 could be 100x (looking at you, ProductPages...)
		MaximumRetained = 125_000,
	};

	private static readonly DefaultObjectPoolProvider EntryItemPoolProvider = new()
	{
		// Retain as many as high as the CrawlPageChromeActionMaximums...
		// Common will be 25 per page, with 5000 page limit = 125,000 could be 100x (looking at you, ProductPages...)
		MaximumRetained = 125_000,
	};
	
	private static readonly DefaultObjectPoolProvider NetworkRequestRecordPoolProvider = new()
	{
		// Retain as many as high as the CrawlPageChromeActionMaximums...
		// Common will be 25 per page, with 5000 page limit = 125,000 could be 100x (looking at you, ProductPages...)
		MaximumRetained = 125_000,
	};
	
	/// <summary>
	/// Uses the cloud ParsedUri size so link retention matches the largest queue, also on desktop.
	/// </summary>
	private static readonly DefaultObjectPoolProvider LinkPoolProvider = new()
	{
		// Max queue size is in the cloud, so retain the same number of items - would be interesting to memory profile this...
		MaximumRetained = CloudParsedUriPoolSize,
	};

	// `ParsedUri` instances are only retained for normalised links (sub pooling), so `MaximumRetained` here reflects the
	// intended bounded normalised-link pool footprint rather than total parse volume.
	public const int DesktopParsedUriPoolSize = 50_000;

	/// <summary>
	/// Only the ParsedUri pool can be resized, and only before its first use.
	/// </summary>
	public const int CloudParsedUriPoolSize = 250_000;

	private static readonly Lock ParsedUriPoolLock = new();

	/// <summary>
	/// Volatile so the unlocked fast path in ParsedUriPool sees a fully built pool published by
	/// another thread.
	/// </summary>
	private static volatile TrackedObjectPool<ParsedUri>? _parsedUriPool;

	private static int _parsedUriPoolSize = CloudParsedUriPoolSize;

	/// <summary>
	/// Created lazily with double-checked locking, so a size set through
	/// TryConfigureParsedUriPoolSize before first access takes effect.
	/// </summary>
	public static TrackedObjectPool<ParsedUri> ParsedUriPool
	{
		get
		{
			var pool = _parsedUriPool;
			if (pool is not null)
				return pool;

			using (ParsedUriPoolLock.EnterScope())
			{
				// Re-checked under the lock because another thread may have built the pool after
				// the unlocked read.
				if (_parsedUriPool is not null)
					return _parsedUriPool;

				var provider = new DefaultObjectPoolProvider
				{
					MaximumRetained = _parsedUriPoolSize
				};

				_parsedUriPool = new TrackedObjectPool<ParsedUri>(provider.Create(new PooledObjectPolicy<ParsedUri>()));
				return _parsedUriPool;
			}
		}
	}

	public static int ParsedUriPoolMaximumRetained
	{
		get
		{
			using (ParsedUriPoolLock.EnterScope())
				return _parsedUriPoolSize;
		}
	}

	/// <summary>
	/// Desktop keeps 50,000 idle ParsedUri objects; every other application type keeps 250,000.
	/// </summary>
	public static int ParsedUriPoolSizeFor(ApplicationType applicationType)
	{
		return applicationType is ApplicationType.Desktop
			? DesktopParsedUriPoolSize
			: CloudParsedUriPoolSize;
	}

	/// <summary>
	/// Throws for zero or negative sizes; once the pool exists, returns true only when the
	/// requested size matches the one in use.
	/// </summary>
	public static bool TryConfigureParsedUriPoolSize(int maxRetained)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRetained);

		using (ParsedUriPoolLock.EnterScope())
		{
			if (_parsedUriPool is not null)
				return _parsedUriPoolSize == maxRetained;

			_parsedUriPoolSize = maxRetained;
			return true;
		}
	}

	/// <summary>
	/// Fixed-size pools are built when this class initialises, before any size configuration.
	/// </summary>
	public static readonly TrackedObjectPool<PageToCrawl> PageToCrawlPool 
		= new(PageToCrawlPoolProvider.Create(new PooledObjectPolicy<PageToCrawl>()));
	
	public static readonly TrackedObjectPool<CrawledPage> CrawledPagePool 
		= new(CrawledPagePoolProvider.Create(new PooledObjectPolicy<CrawledPage>()));

	public static readonly TrackedObjectPool<PageData> PageDataPool
		= new(PageDataPoolProvider.Create(new PooledObjectPolicy<PageData>()));
	
	public static readonly TrackedObjectPool<CrawledLogItem> CrawledLogItemPool 
		= new(CrawledLogItemPoolProvider.Create(new PooledObjectPolicy<CrawledLogItem>()));
	
	public static readonly TrackedObjectPool<ChromeImage> ChromeImagePool 
		= new(ChromeImagePoolProvider.Create(new PooledObjectPolicy<ChromeImage>()));
	
	public static readonly TrackedObjectPool<Link> LinkPool 
		= new(LinkPoolProvider.Create(new PooledObjectPolicy<Link>()));
	
	public static readonly TrackedObjectPool<EntryItem> EntryItemPool 
		= new(EntryItemPoolProvider.Create(new PooledObjectPolicy<EntryItem>()));
	
	public static readonly TrackedObjectPool<NetworkRequestRecord> NetworkRequestRecordPool
		= new(NetworkRequestRecordPoolProvider.Create(new PooledObjectPolicy<NetworkRequestRecord>()));
	
	public static readonly TrackedObjectPool<UriParserResults> UriParserResultsPool
		= new(UriParserResultsPoolProvider.Create(new PooledObjectPolicy<UriParserResults>()));
	
	public static readonly TrackedObjectPool<HtmlLinks> HtmlLinksPool
		= new(HtmlLinksPoolProvider.Create(new PooledObjectPolicy<HtmlLinks>()));
	
	private static readonly DefaultObjectPoolProvider ParsedScriptPoolProvider = new()
	{
		MaximumRetained = 1024
	};

	private static readonly DefaultObjectPoolProvider ParsedStyleSheetPoolProvider = new()
	{
		MaximumRetained = 1024
	};

	public static readonly TrackedObjectPool<ParsedScript> ParsedScriptPool 
		= new(ParsedScriptPoolProvider.Create(new PooledObjectPolicy<ParsedScript>()));
	
	public static readonly TrackedObjectPool<ParsedStyleSheet> ParsedStyleSheetPool 
		= new(ParsedStyleSheetPoolProvider.Create(new PooledObjectPolicy<ParsedStyleSheet>()));

	/// <summary>
	/// Reading ParsedUriPool here creates that pool if it does not yet exist, which fixes its size.
	/// </summary>
	public static Dictionary<string, PoolStatistics> GetPoolStatistics() =>
	new(StringComparer.Ordinal)
	{
		{ "PageToCrawlPool", PageToCrawlPool.GetStatistics() },
		{ "CrawledPagePool", CrawledPagePool.GetStatistics() },
		{ "PageDataPool", PageDataPool.GetStatistics() },
		{ "CrawledLogItemPool", CrawledLogItemPool.GetStatistics() },
		{ "ChromeImagePool", ChromeImagePool.GetStatistics() },
		{ "LinkPool", LinkPool.GetStatistics() },
		{ "ParsedUriPool", ParsedUriPool.GetStatistics() },
		{ "EntryItemPool", EntryItemPool.GetStatistics() },
		{ "NetworkRequestRecordPool", NetworkRequestRecordPool.GetStatistics() },
		{ "UriParserResultsPool", UriParserResultsPool.GetStatistics() },
		{ "HtmlLinksPool", HtmlLinksPool.GetStatistics() },
		{ "ParsedScriptPool", ParsedScriptPool.GetStatistics() },
		{ "ParsedStyleSheetPool", ParsedStyleSheetPool.GetStatistics() }
	};

	public static void LogStatistics(Serilog.ILogger logger)
	{
		var stats = GetPoolStatistics();
		
		logger.Information("Object Pool Statistics:");
		// Pools with the most objects still checked out are logged first.
		foreach (var (name, stat) in stats.OrderByDescending(x => x.Value.CurrentlyCheckedOut))
		{
			logger.Information(
				"{PoolName,-30} | {CheckedOut,12} | {Gets,15:N0} | {Returns,15:N0} | {Created,12:N0} | {NonReturns,12:N0}",
				name,
				stat.CurrentlyCheckedOut,
				stat.TotalGets,
				stat.TotalReturns,
				stat.TotalCreated,
				stat.TotalNonReturns
			);
		}
	}
}
