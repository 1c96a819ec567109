/*
 * Answers URL listing and single-URL lookups for one audit crawl. Both public methods first
 * resolve the crawl by audit id through the main database session, then lease a per-crawl session
 * from ProcessDatabaseSessionCache for the rest of the call. Query pages through results with a
 * cursor that carries the next page number and a hash of filter, sort and columns, so a cursor can
 * only continue the query that produced it. Get finds one resource by numeric hash or by path and
 * maps it to a detail dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using Serilog;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Queries the UrlResource table of an audit crawl via the engine's <see cref="ReportQuery{T}"/>
/// pipeline — without executing any JavaScript rule functions — and projects the rows down to the
/// requested columns.
/// </summary>
public sealed class UrlService : IUrlService
{
    /// <summary>
    /// Used only to find the crawl record; the URL rows themselves are read through the leased
    /// per-crawl session.
    /// </summary>
    private readonly IMainDatabaseSession _session;
    private readonly ILogger _logger;

    public UrlService(IMainDatabaseSession session, ILogger logger)
    {
        _session = session;
        // Serilog's ForContext tags every log event from this instance with the concrete type.
        _logger = logger.ForContext(GetType());
    }

    public UrlQueryResult Query(QueryUrlsRequest request)
    {
        var crawl = ResolveCrawl(request.AuditId);
        var returnColumns = UrlColumns.Resolve(request.Columns);
        var sort = UrlSort.Resolve(request.Sort);

        // Reproducible-query guard: the cursor binds itself to the shape of the request.
        var queryHash = UrlQueryCursor.ComputeHash(request.Filter, sort, returnColumns);
        // Pages are 1-based, and a request without a cursor starts at the first page.
        var page = 1;
        if (!string.IsNullOrEmpty(request.Cursor))
        {
            var state = UrlQueryCursor.Decode(request.Cursor);
            // Ordinal comparison means a cursor reused with any change to filter, sort or columns
            // is rejected rather than silently paging a different result set.
            if (!string.Equals(state.QueryHash, queryHash, StringComparison.Ordinal))
            {
                throw new CursorMismatchException();
            }

            page = state.Page;
        }

        // The database select covers the selected columns; the sort columns ride along so the
        // engine can order the result set.
        var selectedColumnNames = UrlColumns.WithSortColumns(returnColumns, sort);

        var query = new ReportQuerySettings<UrlResource>(crawl.Id, crawl.Settings, ReportQueryType.All);
        query.AddRule(UrlFilterTranslator.Translate(request.Filter));
        query.AddSorts(UrlSort.ToEngineSorts(sort));
        query.AddColumnsByName(selectedColumnNames);

        var report = new ReportQuery<UrlResource>(
            "UrlResource",
            query,
            page,
            request.PageSize,
            disableCount: !request.IncludeTotal);

        // The using declaration holds the lease until the method returns, so the session stays
        // open while the results are read.
        using var sessionLease = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);

        var queryResults = sessionLease.Session.QueryWithAttach(report);
        if (queryResults is null)
        {
            // A null result becomes an empty page with no cursor; the total is 0 only when the
            // caller asked for it.
            return new UrlQueryResult(Array.Empty<IReadOnlyDictionary<string, object>>(), request.PageSize,
                request.IncludeTotal ? 0 : null, null, false);
        }

        if (!string.IsNullOrEmpty(queryResults.Error))
        {
            // The error is flagged as a timeout only when its text contains both "regex" and
            // "timeout", case-insensitively; any other error is reported with the flag false.
            var timedOut = queryResults.Error.Contains("regex", StringComparison.OrdinalIgnoreCase)
                           && queryResults.Error.Contains("timeout", StringComparison.OrdinalIgnoreCase);
            throw new UrlQueryFailedException(queryResults.Error, timedOut);
        }

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        if (queryResults.Items is not null)
        {
            foreach (var item in queryResults.Items)
            {
                // Items that are not string-keyed dictionaries are skipped, so the page can hold
                // fewer rows than were returned.
                if (item is System.Collections.Generic.IDictionary<string, object> row)
                {
                    rows.Add(UrlRowMapper.ProjectRow(row, returnColumns));
                }
            }
        }

        var totalItems = request.IncludeTotal ? queryResults.Total : (int?)null;

        bool hasMore;
        if (request.IncludeTotal)
        {
            // The long cast keeps the product from overflowing int. With a page size of 50 and a
            // total of 120, page 2 gives 100 < 120, so there is more; page 3 gives 150, so there
            // is not.
            hasMore = (long)page * request.PageSize < queryResults.Total;
        }
        else
        {
            // Without a total we only know there may be another page when this one is full.
            hasMore = rows.Count == request.PageSize;
        }

        // The next cursor keeps the same hash, so the following request must repeat this one's
        // filter, sort and columns.
        var nextCursor = hasMore ? UrlQueryCursor.Encode(page + 1, queryHash) : null;

        return new UrlQueryResult(rows, request.PageSize, totalItems, nextCursor, hasMore);
    }

    public IReadOnlyDictionary<string, object?> Get(GetUrlRequest request)
    {
        var crawl = ResolveCrawl(request.AuditId);
        using var sessionLease = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var session = sessionLease.Session;

        UrlResource? urlResource;
        // UrlHash wins when both are given; it must be a decimal integer, because long.Parse
        // throws on anything else. Otherwise Url is expected to be set.
        if (!string.IsNullOrEmpty(request.UrlHash))
        {
            var urlHash = long.Parse(request.UrlHash, CultureInfo.InvariantCulture);
            urlResource = session.Query(new GetUrlResourceByHashQuery(urlHash));
        }
        else
        {
            urlResource = session.Query(new GetUrlResourceByPathQuery(request.Url!));
        }

        if (urlResource is null)
        {
            throw new UrlNotFoundException(request.AuditId);
        }

        return UrlRowMapper.ToDetailDictionary(urlResource, crawl);
    }

    private WebsiteAuditCrawl ResolveCrawl(string auditId)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(auditId));
        if (crawl is null)
        {
            throw new Audits.AuditNotFoundException(auditId);
        }

        // Runs before any caller reads the crawl, for example the crawl.Settings passed to the
        // query settings in Query.
        crawl.DeserializeAll();
        return crawl;
    }
}
