using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Redirects.Queries;

/// <summary>
/// Counts redirected URLs of UrlType 0, 1 or 5 by crawl source, with optional template and segment
/// filters, and turns the grouped rows into a fixed-order display list. Crawler always comes first,
/// even with a count of zero. XML sitemap, Google Analytics, Google Search Analytics and URL list
/// follow only when their counts are above zero, and any other source value is dropped. Display
/// names come from the enum member names passed through SplitCamelCase.
/// </summary>
public class RedirectsCrawlSourceAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    readonly int _templateNumber;
    readonly int _segmentId;

    public RedirectsCrawlSourceAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public RedirectsCrawlSourceAggregateQuery()
    {
    }

    /// <summary>
    /// Ignores its argument and leaves both filters at 0. A call with no arguments binds to the
    /// parameterless constructor instead, because C# prefers the overload that needs no default
    /// values.
    /// </summary>
    public RedirectsCrawlSourceAggregateQuery(ReportUrlScope reportUrlScope = default)
    {
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT u.CrawlSource as Name, COUNT(0) as Count 
                        FROM UrlResource u 
                        WHERE u.UrlType IN (0,1,5) AND u.CrawlStatus = @CrawlStatus 
                        ";

        // A template number of 0 means no template filter.
        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdBind = string.Empty;
        if (_segmentId != 0)
        {
            // The pattern matches only when the segment id sits between commas in Segments, so 7
            // does not match ",17,".
            segmentIdBind = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY u.CrawlSource";

        // Dapper buffers rows by default, so the five FirstOrDefault lookups below scan the same
        // rows in memory and do not run the SQL again.
        var query = connection.Query<PropertyCountItem>(sql, new
        {
            CrawlStatus = CrawlStatus.Redirect,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdBind
        }, transaction);
        var retVal = new List<PropertyCountItem>();

        // Name holds the CrawlSource column read as text, so each lookup compares it with the enum
        // member's integer value formatted as a string, and a missing row counts as 0.
        var crawlerSource = query.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.Crawler).ToString(), StringComparison.Ordinal))?.Count ?? 0;
        // Added without a condition, so the result always has at least this one item.
        retVal.Add(new PropertyCountItem
        {
            Name = CrawlSource.Crawler.ToString().SplitCamelCase(),
            Count = crawlerSource
        });

        var xmlSitemapSource = query.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.XMLSitemap).ToString(), StringComparison.Ordinal))?.Count ?? 0;
        // Optional sources appear only when they have redirects, so a zero count leaves them out
        // instead of adding an empty entry.
        if (xmlSitemapSource > 0)
        {
            retVal.Add(new PropertyCountItem
            {
                Name = CrawlSource.XMLSitemap.ToString().SplitCamelCase(),
                Count = xmlSitemapSource
            });
        }

        var googleAnalyticsSource = query.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.GoogleAnalytics).ToString(), StringComparison.Ordinal))?.Count ?? 0;
        if (googleAnalyticsSource > 0)
        {
            retVal.Add(new PropertyCountItem
            {
                Name = CrawlSource.GoogleAnalytics.ToString().SplitCamelCase(),
                Count = googleAnalyticsSource
            });
        }

        var googleSearchAnalyticsSource = query.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.GoogleSearchAnalytics).ToString(), StringComparison.Ordinal))?.Count ?? 0;
        if (googleSearchAnalyticsSource > 0)
        {
            retVal.Add(new PropertyCountItem
            {
                Name = CrawlSource.GoogleSearchAnalytics.ToString().SplitCamelCase(),
                Count = googleSearchAnalyticsSource
            });
        }

        var urlListSource = query.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.UrlList).ToString(), StringComparison.Ordinal))?.Count ?? 0;
        if (urlListSource > 0)
        {
            retVal.Add(new PropertyCountItem
            {
                Name = CrawlSource.UrlList.ToString().SplitCamelCase(),
                Count = urlListSource
            });
        }

        return retVal;
    }
}
