using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Security.Cryptography;
using System.Threading;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Crawler
{
	public sealed class CrawlContext
	{
		private RateLimitLifecycleRequest _rateLimitLifecycleRequest;

		/// <summary>
		/// Initializes a new instance of <see cref="CrawlContext" />.
		/// </summary>
		public CrawlContext()
		{
			// The bag starts empty so consumers can add members dynamically without a null check.
			this.CrawlBag = new ExpandoObject();

			// A fresh source per context means cancelling one crawl never affects another.
			this.CancellationTokenSource = new CancellationTokenSource();
		}

		/// <summary>
		/// The root URI to start crawling from.
		/// </summary>
		public Uri RootUri { get; set; }

		/// <summary>
		/// The crawl start date - used to check it the crawl should time out
		/// </summary>
		public DateTime CrawlStartDate { get; set; }
		
		/// <summary>
		/// The configuration settings for the crawl.
		/// </summary>
		public IWebsiteAuditorConfiguration CrawlConfiguration { get; set; }

		/// <summary>
		/// The scheduler containing the list of Uris to crawl. 
		/// This object is thread-safe.
		/// </summary>
		public IPageScheduler PageScheduler { get; set; }

		/// <summary>
		/// A thread-safe dynamic object that can be used for custom consumer data. 
		/// </summary>
		public object CrawlBag { get; set; }

		/// <summary>
		/// Whether the request to cancel the crawl has been received.
		/// </summary>
		public bool IsCrawlStopRequested { get; set; }

		/// <summary>
		/// Whether the request to hard cancel the crawl has been received.
		/// </summary>
		/// <remarks>
		/// JUST USED TO ASSESS HOW LONG A CRAWL WILL TAKE TO TERMINATE
		/// </remarks>
		public bool IsCrawlHardStopRequested { get; set; }

		/// <summary>
		/// Whether the crawler has dropped connection.
		/// </summary>
		/// <remarks>This will only ever be true for a limited number of consecutive connections, so don't worry.</remarks>
		public bool HasDroppedConnection { get; set; }

		/// <summary>
		/// The number of connections that have been dropped.
		/// </summary>
		/// <remarks>This hangs around so we can reset it after a crawl is paused.</remarks>
		public int DroppedConnections { get; set; }

		/// <summary>
		/// After the crawler has finished, this will be the reason the crawler had to be stopped for any reason.  If it finished without needing to be stopped 
		/// (ex: all pages have been crawled or error occurred) then it will be null.
		/// </summary>
		public string ReasonCrawlerStopped { get; set; }

		/// <summary>
		/// Did we find more URLs than the limit permitted?
		/// </summary>
		public bool MaximumUrlsReached { get; set; }
		
		/// <summary>
		/// The cancellation token source used to cancel the crawl.
		/// </summary>
		public CancellationTokenSource CancellationTokenSource { get; set; }

		/// <summary>
		/// Set when the depth limit stopped links from being followed.
		/// </summary>
		public bool MaximumDepthReached { get; set; }
		
		/// <summary>
		/// Volatile read so a request posted on another thread is seen without locking.
		/// </summary>
		public RateLimitLifecycleRequest RateLimitLifecycleRequest => Volatile.Read(ref _rateLimitLifecycleRequest);

		/// <summary>
		/// Only the first request is kept; later posts return false and leave it in place, so a
		/// caller must check the result.
		/// </summary>
		public bool TryPostRateLimitLifecycleRequest(RateLimitLifecycleRequest request)
		{
            // Null is rejected because a null value would read as "no request posted".
            ArgumentNullException.ThrowIfNull(request);

            // Atomic, so when several threads race only one post succeeds.
            return Interlocked.CompareExchange(ref _rateLimitLifecycleRequest, request, null) is null;
        }
	}
}
