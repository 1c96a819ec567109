/*
 * Schedules pages for a crawl in two tiers: an in-memory queue that callers dequeue from, and a
 * database store that absorbs new pages and refills the queue in batches. New pages pass a
 * duplicate check against a hash set of seen URLs. They then go either straight to the memory
 * queue or into a pending-insert buffer, which is written to the database before each refill.
 * GetNext and Fill, under a static lock, flush that buffer, query a batch, move it from the pages
 * table into the queue table and enqueue it in memory. Remaining and Processed move with each add
 * and hand-out and are overwritten from database figures on refill; a separate hash set records
 * processed URLs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler.Command;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Processing;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Base class for schedulers, implementing basic resource management, etc.
    /// </summary>
    internal abstract class WebCrawlerScheduler : AuditLoggerBase, IProcessScheduler, IScheduler
    {
        /// <summary>
        /// Hashes recorded through AddProcessed and read by AlreadyCrawled; separate from the
        /// crawled-URL repository, which holds every URL accepted for scheduling.
        /// </summary>
        private readonly ConcurrentHashSet<long> _processedUrlRepository = new ConcurrentHashSet<long>();

        public InMemoryCrawledUrlHashRepository CrawledUrlRepository => _crawledUrlRepository;

        public ConcurrentHashSet<long> ProcessedUrlRepository
        {
            get { return _processedUrlRepository; }
        }

        /// <summary>
        /// Guards _pagesToInsert for the buffering methods and for the flush in
        /// SaveInMemoryToPagesToDatabase.
        /// </summary>
        private readonly object _pagesToInsertLock = new object();

        /// <summary>
        /// Pages accepted by Add and AddRange that are not yet written to the database; flushed
        /// before each refill and by SaveScheduledUrls.
        /// </summary>
        private List<PageToCrawl> _pagesToInsert = new List<PageToCrawl>();
        public IProcessDatabaseSession DatabaseSession
        {
            get { return _databaseSession; }
        }

        /// <summary>
        /// Count of pages handed out; GetNext increments it per page, and a refill replaces it with
        /// the database's crawled count when that count is above zero.
        /// </summary>
        public int Processed
        {
            get { lock (_syncProcessedLock) { return _processed; } }
            set { lock (_syncProcessedLock) { _processed = value; } }
        }

        /// <summary>
        /// Pages known to be waiting; raised on each accepted add, lowered per page handed out, and
        /// overwritten with the database figure on refill.
        /// </summary>
        public int Remaining
        {
            get { lock (_syncRemainingLock) { return _remaining; } }
            set { lock (_syncRemainingLock) { _remaining = value; } }
        }

        /// <summary>
        /// Derived from the two counters on every read; the setter discards the value, so assigning
        /// Total, including through IProcessScheduler.TotalUrls, changes nothing.
        /// </summary>
        public int Total
        {
            get { return Remaining + Processed; }
            set { }
        }

        public int NumberOfPagesToInsert
        {
            get
            {
                return _pagesToInsert.Count;
            }
        }

        #region duplicate handling

        /// <summary>
        /// Checks only the exact hash given, with no URL variants; returns false when the
        /// repository or its set is null.
        /// </summary>
        public bool Exists(long urlHash)
        {
            return CrawledUrlRepository?.CrawledUrls != null ? CrawledUrlRepository.CrawledUrls.Contains(urlHash) : false;
        }
        /// <summary>
        /// Tries three hashes so one URL written differently is still found: the page's stored
        /// hash, the hash of the percent-decoded original string (so "a%20b" is also checked as "a
        /// b"), and the hash of the absolute URI. Returns false when the repository set is null.
        /// </summary>
        public bool DoesExist(PageToCrawl page)
        {
            if (CrawledUrlRepository?.CrawledUrls == null)
                return false;

            if (CrawledUrlRepository.CrawledUrls.Contains(page.UriHash))
                return true;

            // Decoding is attempted only when the original text contains a percent sign.
            if (page.Uri.OriginalString.IndexOf('%') > -1)
            {
                var longLink = HttpUtility.UrlDecode(page.Uri.OriginalString);

                if (CrawledUrlRepository.CrawledUrls.Contains(longLink.GetInt64HashCode()))
                    return true;
            }

            if (CrawledUrlRepository.CrawledUrls.Contains(page.Uri.AbsoluteUri.GetInt64HashCode()))
                return true;

            return false;
        }

        /// <summary>
        /// Looks in the processed set filled by AddProcessed, not in the crawled-URL repository.
        /// </summary>
        public bool AlreadyCrawled(long urlHash)
        {
            return _processedUrlRepository != null && _processedUrlRepository.Contains(urlHash);
        }
        /// <summary>
        /// Same three-hash check as DoesExist, but against the processed set.
        /// </summary>
        public bool IsAlreadyCrawled(PageToCrawl page)
        {
            if (AlreadyCrawled(page.UriHash))
                return true;

            if (page.Uri.OriginalString.IndexOf('%') > -1)
            {
                var longLink = HttpUtility.UrlDecode(page.Uri.OriginalString);

                if (AlreadyCrawled(longLink.GetInt64HashCode()))
                    return true;
            }

            if (AlreadyCrawled(page.Uri.AbsoluteUri.GetInt64HashCode()))
                return true;

            return false;
        }

        #endregion

        public BlockingCollection<PageToCrawl> Pages { get; }

        /// <summary>
        /// The same set object as the repository's CrawledUrls, assigned in the constructor.
        /// </summary>
        public ConcurrentHashSet<long> CrawledUrls { get; }


        public bool IsRunning { get; set; }

        /// <summary>
        /// Once set, GetNext returns null and Fill stops refilling.
        /// </summary>
        public bool IsCancelled { get; set; }

        public bool IsFinished { get; set; }


        public Action<int, int> LoadingScheduledUrls { get; set; }

        public Action<int> ScheduledUrlsLoaded { get; set; }

        public Action LoadedScheduledUrls { get; set; }

        /// <summary>
        /// Lets GetNext callers wait while another call refills from the database; signalled in
        /// GetNext's finally block.
        /// </summary>
        private AutoResetEvent _fetchingAutoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by GetNext while it refills; a caller that sees it true waits on
        /// _fetchingAutoResetEvent.
        /// </summary>
        private bool _fetching;

        private readonly IProcessDatabaseSession _databaseSession;
        private readonly InMemoryCrawledUrlHashRepository _crawledUrlRepository;
        private int _processed;
        private int _remaining;
        private int _allowedUrls;

        private readonly object _syncAllowedUrlsLock = new object();
        private readonly object _syncProcessedLock = new object();
        private readonly object _syncRemainingLock = new object();
        private int _total;

        /// <summary>
        /// Starts with an empty URL repository and an empty memory queue; nothing is loaded from
        /// the database until the first refill.
        /// </summary>
        public WebCrawlerScheduler(IProcessDatabaseSession databaseSession, ILogger auditLogger) : base(auditLogger)
        {
            _crawledUrlRepository = new InMemoryCrawledUrlHashRepository();
            CrawledUrls = _crawledUrlRepository.CrawledUrls;
            _databaseSession = databaseSession;
            PagesToCrawl = new Queue<PageToCrawl>();
        }
        #region add

        /// <summary>
        /// Deduplicates, then enqueues straight into the memory queue, bypassing the database
        /// buffer; a URL already in the repository is ignored and no counter changes.
        /// </summary>
        public void Insert(PageToCrawl page)
        {
            var added = _crawledUrlRepository.AddIfNew(page);

            if (!added)
                return;

            Remaining++;

            lock (Locker)
            {
                PagesToCrawl.Enqueue(page);
            }
        }

        public void AddRoot(PageToCrawl page)
        {
            Add(page);
        }
        /// <summary>
        /// Accepts a page when force is set, when it is a retry, or when the repository has not
        /// seen its URL. Accepted pages go into the database buffer, not the memory queue, and
        /// raise Remaining. Returns true only for accepted pages; throws on null.
        /// </summary>
        public bool Add(PageToCrawl page, bool force = false)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            // The || short-circuits: with force or IsRetry set, AddIfNew is not called here, so a
            // retry is accepted even when its URL was seen before.
            if (force || page.IsRetry || _crawledUrlRepository.AddIfNew(page))
            {

                // Under force the URL still has to be recorded in the repository, because the
                // condition skipped AddIfNew.
                if (force)
                {
                    _crawledUrlRepository.AddIfNew(page);
                }

                InsertIntoDatabase(page);
                Remaining++;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Empties the buffer, the memory queue and the counters, writing the fields directly
        /// rather than through the locked properties; the crawled and processed URL sets are kept.
        /// </summary>
        public void Reset()
        {
            _pagesToInsert = new List<PageToCrawl>();
            PagesToCrawl = new Queue<PageToCrawl>();
            _remaining = 0;
            _processed = 0;
        }

        /// <summary>
        /// Enqueues with no duplicate check and raises Remaining; returns false whatever happens.
        /// </summary>
        public bool ForceAdd(PageToCrawl page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            lock (Locker)
            {
                PagesToCrawl.Enqueue(page);
                Remaining++;
            }
            return false;
        }

        /// <summary>
        /// Records each page in the repository and queues only the new ones in memory through
        /// ForceAdd.
        /// </summary>
        public void AddRangeToMemory(IEnumerable<PageToCrawl> pages)
        {
            foreach (var page in pages)
            {
                if (_crawledUrlRepository.AddIfNew(page))
                    ForceAdd(page);
            }
        }

        /// <summary>
        /// Keeps only unseen URLs, raising Remaining per new page, and buffers them for the
        /// database in one call so the buffer lock is taken once.
        /// </summary>
        public void AddRange(IEnumerable<PageToCrawl> pages)
        {
            var insert = new List<PageToCrawl>();

            foreach (var page in pages)
            {
                if (_crawledUrlRepository.AddIfNew(page))
                {
                    insert.Add(page);
                    Remaining++;
                }
            }

            if (insert.Count > 0)
                InsertIntoDatabase(insert);
        }

        /// <summary>
        /// A hash of zero is rejected. Returns true only when the hash was not already in the
        /// processed set.
        /// </summary>
        public bool AddProcessed(long urlHash)
        {
            if (urlHash == 0)
                return false;

            if (_processedUrlRepository.Add(urlHash))
                return true;

            return false;
        }
        /// <summary>
        /// Records the page's URL in the crawled repository without queueing it or changing
        /// counters; returns whether the URL was new.
        /// </summary>
        public bool AddCrawled(PageToCrawl page, bool markAsProcess = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            if (_crawledUrlRepository.AddIfNew(page))
            {
                return true;
            }
            return false;
        }

        public void AddCrawledRange(IEnumerable<PageToCrawl> pages)
        {
            foreach (var page in pages)
            {
                AddCrawled(page, markAsProcess: false);
            }
        }

        #endregion

        #region next

        /// <summary>
        /// Wraps the single page in a list so both overloads share the locked buffer append.
        /// </summary>
        private void InsertIntoDatabase(PageToCrawl pageToCrawl)
        {
            InsertIntoDatabase(new List<PageToCrawl>() { pageToCrawl });
        }

        /// <summary>
        /// Only buffers; nothing reaches the database until SaveInMemoryToPagesToDatabase runs.
        /// </summary>
        private void InsertIntoDatabase(IEnumerable<PageToCrawl> pageToCrawls)
        {
            lock (_pagesToInsertLock)
            {
                foreach (var pageToCrawl in pageToCrawls)
                {
                    _pagesToInsert.Add(pageToCrawl);
                }
            }
        }

        /// <summary>
        /// Serves from the in-memory queue first. When the queue is empty, it flushes pending
        /// inserts, pulls a batch from the database, moves that batch into the queue tables and the
        /// memory queue, then dequeues. Returns null when cancelled or when nothing is left; an
        /// error is logged and rethrown.
        /// </summary>
        public virtual PageToCrawl GetNext(int maximumDepth = 0)
        {
            

            // Cancellation is checked here, and again inside the refill after the flush and after
            // the query, so a cancel during a slow refill still yields null.
            if (IsCancelled)
            {
                return null;
            }
            // Another caller is refilling; wait for its finally block to signal before reading the
            // queue.
            if (_fetching)
            {
                _fetchingAutoResetEvent.WaitOne();
            }
            try
            {
                PageToCrawl page = null;
                lock (Locker)
                {
                    if (PagesToCrawl.Count > 0)
                    {
                        page = PagesToCrawl.Dequeue();
                    }
                }
                // Refilling needs both a null page and an empty queue, so a page dequeued above
                // never triggers a database fetch.
                if (page == null && PagesToCrawl.Count == 0)
                {
                    _fetching = true;
                    lock (Locker)
                    {
                        // The buffer is flushed first so pages added since the last refill are in
                        // the table the query reads.
                        SaveInMemoryToPagesToDatabase();
                        if (IsCancelled)
                        {
                            return null;
                        }
                        var pagesToCrawl = _databaseSession.Query(new FetchPagesToCrawlQuery(maximumDepth));
                        // Counters take the database figures; Processed keeps its local value when
                        // the database reports zero crawled.
                        Remaining = pagesToCrawl.Remaining;
                        if (pagesToCrawl.Crawled > 0)
                        {
                            Processed = pagesToCrawl.Crawled;
                        }

                        if (pagesToCrawl.Remaining > 0)
                        {
                            if (IsCancelled)
                            {
                                return null;
                            }

                            // Moves the batch: remove it from the pages-to-crawl table, clear the
                            // queue table, then insert the batch there, so the queue table holds
                            // just the pages now in memory.
                            _databaseSession.Execute(new DeletePagesToCrawlCommand(pagesToCrawl.Pages));
                            _databaseSession.Execute(new DeletePageToCrawlQueueCommand());
                            _databaseSession.Execute(new InsertPageToCrawlQueueCommand(pagesToCrawl.Pages));


                            for (var i = 0; i < pagesToCrawl.Pages.Count; i++)
                            {
                                var pageToCrawl = pagesToCrawl.Pages[i];
                                PagesToCrawl.Enqueue(pageToCrawl);
                            }
                        }

                        if (PagesToCrawl.Count > 0)
                        {
                            page = PagesToCrawl.Dequeue();
                        }

                    }
                }
                // Only a handed-out page moves the counters; for example, a refill reporting 50
                // remaining and 10 crawled leaves Remaining at 49 and Processed at 11 after this
                // step.
                if (page != null)
                {
                    Processed++;
                    Remaining--;
                }
                return page;
            }
            catch (Exception ex)
            {
                // Logged at debug level and rethrown unchanged.
                Logger.Debug(ex, "Get next set of URLs to crawl");
                throw;
            }
            finally
            {
                // Runs on every exit path, including the early null returns, so a caller waiting
                // on the event is released.
                _fetching = false;
                _fetchingAutoResetEvent?.Set();
            }
            return null;
        }

        /// <summary>
        /// Implemented by derived schedulers; receives the crawl context and the current crawl
        /// depth.
        /// </summary>
        abstract internal void ResyncWithDatabase(CrawlContext crawlContext, int currentCrawlDepth);

        #endregion



        /// <summary>
        /// Unlike Reset, disposes the wait event and the crawled-URL repository before replacing
        /// the collections and zeroing the counters.
        /// </summary>
        public void Clear()
        {
            _fetchingAutoResetEvent?.Dispose();
            _crawledUrlRepository?.Dispose();
            _pagesToInsert?.Clear();
            _pagesToInsert = new List<PageToCrawl>();
            PagesToCrawl?.Clear();
            PagesToCrawl = new Queue<PageToCrawl>();

            _remaining = 0;
            _processed = 0;
        }

        // IProcessScheduler names the counters this scheduler keeps as Total, Remaining and Processed.
        int IProcessScheduler.TotalUrls { get => Total; set => Total = value; }

        int IProcessScheduler.UrlsRemaining => Remaining;

        int IProcessScheduler.TotalUrlsCrawled => Processed;

        /// <summary>
        /// Refills the in-memory queue from the database when it is empty, as GetNext does, without handing a page
        /// out. Returns whether a page is queued.
        /// </summary>
        public bool Fill(int crawlDepth = 0)
        {
            lock (Locker)
            {
                // Refills only when the queue is empty and the crawl is not cancelled. Unlike
                // GetNext, it dequeues nothing, and the counters change only to the database
                // figures.
                if (PagesToCrawl.Count == 0 && !IsCancelled)
                {
                    SaveInMemoryToPagesToDatabase();
                    var pagesToCrawl = _databaseSession.Query(new FetchPagesToCrawlQuery(crawlDepth));
                    Remaining = pagesToCrawl.Remaining;
                    if (pagesToCrawl.Crawled > 0)
                    {
                        Processed = pagesToCrawl.Crawled;
                    }

                    if (pagesToCrawl.Remaining > 0)
                    {
                        _databaseSession.Execute(new DeletePagesToCrawlCommand(pagesToCrawl.Pages));
                        _databaseSession.Execute(new DeletePageToCrawlQueueCommand());
                        _databaseSession.Execute(new InsertPageToCrawlQueueCommand(pagesToCrawl.Pages));
                        foreach (var pageToCrawl in pagesToCrawl.Pages)
                        {
                            PagesToCrawl.Enqueue(pageToCrawl);
                        }
                    }
                }

                // True when a page is waiting, whether it was already queued or was just loaded.
                return PagesToCrawl.Count > 0;
            }
        }

        public void Finished()
        {
            IsFinished = true;
        }

        public void Cancel()
        {
            IsCancelled = true;
        }

        /// <summary>
        /// Increments through the locked Processed property.
        /// </summary>
        public void ManualIncrementProcessed()
        {
            Processed++;
        }

        public void IncrementProcessed()
        {
        }

        /// <summary>
        /// Static, so one lock is shared by every scheduler instance in the process for
        /// memory-queue access and refills.
        /// </summary>
        private static readonly object Locker = new object();
        /// <summary>
        /// Public field replaced by Reset, Clear and SaveScheduledUrls; the refill paths read and
        /// write it under Locker.
        /// </summary>
        public Queue<PageToCrawl> PagesToCrawl;

        /// <summary>
        /// Writes the whole buffer in one insert command, then empties it; with an empty buffer it
        /// returns without touching the database.
        /// </summary>
        protected void SaveInMemoryToPagesToDatabase()
        {
            lock (_pagesToInsertLock)
            {

                if (_pagesToInsert.Count == 0)
                {
                    return;
                }

                var total = _pagesToInsert.Count;

                for (var i = 0; i < total; i++)
                {
                    // Fills each page's string URL fields from its parent and redirect Uri values;
                    // a null Uri leaves the matching string null.
                    var page = _pagesToInsert[i];
                    page.ParentUrl = page.ParentUri?.ToFullUrl();
                    page.RedirectedToUrl = page.RedirectedToUri?.ToFullUrl();
                    page.RedirectedFromUrl = page.RedirectedFromUri?.ToFullUrl();

                }

                _databaseSession.Execute(new InsertPageToCrawlCommand(_pagesToInsert));
                _pagesToInsert.Clear();
                return;
            }
        }


        /// <summary>
        /// Persists both tiers: first the pending buffer, then every page still in the memory
        /// queue. The queue is then replaced with an empty one so those pages are not served from
        /// memory again.
        /// </summary>
        public void SaveScheduledUrls()
        {
            Logger.Debug("Saving Scheduled URLs");

            SaveInMemoryToPagesToDatabase();

            if (PagesToCrawl == null || PagesToCrawl.Count == 0)
            {
                Logger.Debug("No Scheduled URLs to Save");
                return;
            }

            var count = PagesToCrawl.Count;
            Logger.Debug($"Saving {count} Scheduled URLs");

            _databaseSession.Execute(new InsertPageToCrawlCommand(PagesToCrawl));

            PagesToCrawl?.Clear();
            PagesToCrawl = new Queue<PageToCrawl>();
        }
    }
}
