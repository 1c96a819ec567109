/*
 * Counts crawled URLs per crawl source, with one query class per URL scope. Each of the four
 * subclasses fixes a scope (All, Internal, External or Resource) and may add a template and
 * segment filter. Its Execute hides the base method with `new` and forwards to it. The base
 * Execute builds the SQL, groups the rows by CrawlSource and always returns five entries in a
 * fixed order: Crawler, XMLSitemap, GoogleAnalytics, GoogleSearchAnalytics, UrlList. A source with
 * no rows gets a count of zero.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

/// <summary>
/// The parameterless constructor leaves the template number and segment id at 0, which Execute
/// treats as no filter.
/// </summary>
public class CrawlSourceAggregateAllQuery : CrawlSourceAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public CrawlSourceAggregateAllQuery(int templateNumber, int segmentId)
        : base(ReportUrlScope.All, templateNumber, segmentId)
    {
    }

    public CrawlSourceAggregateAllQuery()
        : base(ReportUrlScope.All)
    {
    }

    /// <summary>
    /// Because `new` hides rather than overrides, a call through either the subclass or the base
    /// type runs the same base query.
    /// </summary>
    public new List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class CrawlSourceAggregateInternalQuery : CrawlSourceAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public CrawlSourceAggregateInternalQuery()
        : base(ReportUrlScope.Internal)
    {
    }

    public CrawlSourceAggregateInternalQuery(int templateNumber, int segmentId)
        : base(ReportUrlScope.Internal, templateNumber, segmentId)
    {
    }

    public new List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class CrawlSourceAggregateExternalQuery : CrawlSourceAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public CrawlSourceAggregateExternalQuery()
        : base(ReportUrlScope.External)
    {
    }

    public CrawlSourceAggregateExternalQuery(int templateNumber, int segmentId)
        : base(ReportUrlScope.External, templateNumber, segmentId)
    {
    }

    public new List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class CrawlSourceAggregateResourceQuery : CrawlSourceAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public CrawlSourceAggregateResourceQuery()
        : base(ReportUrlScope.Resource)
    {
    }

    public CrawlSourceAggregateResourceQuery(int templateNumber, int segmentId)
        : base(ReportUrlScope.Resource, templateNumber, segmentId)
    {
    }

    public new List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

/// <summary>
/// Holds the scope and optional filters that Execute turns into SQL; nothing in it changes after
/// construction.
/// </summary>
public abstract class CrawlSourceAggregateQuery
{
    private readonly ReportUrlScope _reportUrlScope;
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// Chains to the scope-only constructor first, then stores the template and segment filters.
    /// </summary>
    protected CrawlSourceAggregateQuery(ReportUrlScope reportUrlScope, int templateNumber, int segmentId)
        : this(reportUrlScope)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    protected CrawlSourceAggregateQuery(ReportUrlScope reportUrlScope = ReportUrlScope.All)
    {
        _reportUrlScope = reportUrlScope;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT u.CrawlSource as Name, COUNT(0) as Count FROM UrlResource u";

        switch (_reportUrlScope)
        {
            case ReportUrlScope.Internal:
                sql += " WHERE u.UrlType = 0 ";
                break;
            case ReportUrlScope.External:
                sql += " WHERE u.UrlType = 2 ";
                break;
            case ReportUrlScope.Resource:
                sql += " WHERE u.UrlType IN (3,4) ";
                break;
            default:
                // For All, the always-true UrlType > -1 still opens a WHERE, so every later filter
                // can simply begin with AND.
                sql += " WHERE u.UrlType > -1 ";
                break;
        }

        // A template number of 0 means unfiltered, so template 0 itself cannot be selected.
        if (_templateNumber != default)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        var find = string.Empty;
        if (_segmentId != default)
        {
            // Wrapping the id in commas matches it only as a whole list entry. For segment 7, the
            // pattern %,7,% matches ",3,7," but not ",17,".
            find = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY u.CrawlSource";

        // Both parameters are always supplied; SegmentId stays empty when no segment filter is
        // added.
        var dbResults = connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = find }, transaction);
        var results = new List<PropertyCountItem>();
        
        // The Name column holds the crawl source as a number, so each lookup compares it ordinally
        // with the enum's integer value rendered as a string.
        var dbCatCrawler = dbResults.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.Crawler).ToString(), StringComparison.Ordinal));
        // A missing source falls back to a count of 0. This keeps the output at exactly five
        // entries, and rows for any other CrawlSource value are dropped.
        results.Add(new PropertyCountItem { Name = CrawlSource.Crawler.ToString().SplitCamelCase(), Count = dbCatCrawler?.Count ?? 0 });
        
        var dbCatXmlSitemap = dbResults.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.XMLSitemap).ToString(), StringComparison.Ordinal));
        results.Add(new PropertyCountItem { Name = CrawlSource.XMLSitemap.ToString().SplitCamelCase(), Count = dbCatXmlSitemap?.Count ?? 0 });

        var dbCatGoogleAnalytics = dbResults.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.GoogleAnalytics).ToString(), StringComparison.Ordinal));
        results.Add(new PropertyCountItem { Name = CrawlSource.GoogleAnalytics.ToString().SplitCamelCase(), Count = dbCatGoogleAnalytics?.Count ?? 0 });

        var dbCatGoogleSearchAnalytics = dbResults.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.GoogleSearchAnalytics).ToString(), StringComparison.Ordinal));
        results.Add(new PropertyCountItem { Name = CrawlSource.GoogleSearchAnalytics.ToString().SplitCamelCase(), Count = dbCatGoogleSearchAnalytics?.Count ?? 0 });

        var dbCatUrlList = dbResults.FirstOrDefault(s => string.Equals(s.Name, ((int)CrawlSource.UrlList).ToString(), StringComparison.Ordinal));
        results.Add(new PropertyCountItem { Name = CrawlSource.UrlList.ToString().SplitCamelCase(), Count = dbCatUrlList?.Count ?? 0 });

        return results;
    }
}
