/*
 * Builds chart data comparing how many HTML page URLs each discovery source found. One SQL
 * statement unions eleven single-row COUNT queries over UrlResource, each tagged with a Name. All
 * of them are restricted to UrlType 0 and ContentType 1, plus optional template and segment
 * filters, and Dapper maps the rows to NameValueItem. Execute then looks up each count by its Name
 * and builds three series, Found, Only and Missing, over five fixed source categories. The X
 * positions 0 to 4 follow the order in which the categories are added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.GapAnalysis.Queries;

/// <summary>
/// Row shape for the query's result: Dapper fills Name and IntValue from the columns aliased with
/// those names in the SQL.
/// </summary>
public sealed class NameValueItem
{
    public string Name { get; set; }
    public int IntValue { get; set; }
}

public class UrlGapsAggregateCountQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
{
    /// <summary>
    /// Zero in either field turns that filter off; the parameterless constructor leaves both at
    /// zero, so it counts across all templates and segments.
    /// </summary>
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlGapsAggregateCountQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public UrlGapsAggregateCountQuery()
    {
    }

    /// <summary>
    /// Builds the SQL, runs it in the caller's transaction, then turns the rows into chart data;
    /// the five categories are added before any row is examined, so they are present even when no
    /// row comes back.
    /// </summary>
    public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string extraWhereClause = string.Empty;
        // The same fragment is appended to every one of the unioned SELECTs, so each count, Total
        // included, is taken over the same filtered rows.
        if (_templateNumber != 0)
        {
            extraWhereClause += " AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdValue = string.Empty;
        if (_segmentId != 0)
        {
            // Segments is matched as a comma-delimited list: for segment 7 the pattern %,7,%
            // matches a value holding ,3,7,12, but not one holding only ,17, because the commas
            // must sit on both sides of the id.
            segmentIdValue = $"%,{_segmentId},%";
            extraWhereClause += " AND Segments LIKE @SegmentId ";
        }

        // Each branch is a COUNT with no GROUP BY, so it yields one row even when nothing matches,
        // and because every branch carries a distinct Name the UNION drops none of them. The Found
        // rows test one flag; the Only rows need that flag to be 1 and the other four to be 0 or
        // NULL, since IFNULL counts NULL as not found.
        string sql =
            $@"SELECT COUNT(0) as IntValue, 'FoundInCrawl' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'OnlyFoundInCrawl' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 1 AND IFNULL(FoundInGoogleSearchConsole, 0) = 0 AND IFNULL(FoundInSitemap, 0) = 0 AND IFNULL(FoundInGoogleAnalytics, 0) = 0 AND IFNULL(FoundInUrlList, 0) = 0 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'FoundInSitemap' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInSitemap, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'OnlyFoundInSitemap' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 0 AND IFNULL(FoundInGoogleSearchConsole, 0) = 0 AND IFNULL(FoundInSitemap, 0) = 1 AND IFNULL(FoundInGoogleAnalytics, 0) = 0 AND IFNULL(FoundInUrlList, 0) = 0 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'FoundInGoogleSearchConsole' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInGoogleSearchConsole, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'OnlyFoundInGoogleSearchConsole' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 0 AND IFNULL(FoundInGoogleSearchConsole, 0) = 1 AND IFNULL(FoundInSitemap, 0) = 0 AND IFNULL(FoundInGoogleAnalytics, 0) = 0 AND IFNULL(FoundInUrlList, 0) = 0 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'FoundInGoogleAnalytics' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInGoogleAnalytics, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'OnlyFoundInGoogleAnalytics' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 0 AND IFNULL(FoundInGoogleSearchConsole, 0) = 0 AND IFNULL(FoundInSitemap, 0) = 0 AND IFNULL(FoundInGoogleAnalytics, 0) = 1 AND IFNULL(FoundInUrlList, 0) = 0 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'FoundInUrlList' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInUrlList, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'OnlyFoundInUrlList' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 AND IFNULL(FoundInCrawl, 0) = 0 AND IFNULL(FoundInGoogleSearchConsole, 0) = 0 AND IFNULL(FoundInSitemap, 0) = 0 AND IFNULL(FoundInGoogleAnalytics, 0) = 0 AND IFNULL(FoundInUrlList, 0) = 1 {extraWhereClause}
                                union
                                SELECT COUNT(0) as IntValue, 'Total' as Name
                                FROM UrlResource
                                WHERE UrlType = 0 AND ContentType = 1 {extraWhereClause}";

        // Both parameters are always passed; when a filter is off, the SQL has no placeholder for
        // it and the value goes unused.
        var urlGapsCounts = connection
            .Query<NameValueItem>(sql,
                new { TemplateNumber = _templateNumber, SegmentId = segmentIdValue }, transaction).AsList();

        // Category order fixes the X index used below: Crawler 0, XML Sitemaps 1, Google Analytics
        // 2, Google Search Analytics 3, URL List 4. The lookups below compare Names ordinally, so
        // they must match the SQL aliases exactly.
        var chartData = new ChartCategorySeriesData();
        chartData.Categories.Add("Crawler");
        chartData.Categories.Add("XML Sitemaps");
        chartData.Categories.Add("Google Analytics");
        chartData.Categories.Add("Google Search Analytics");
        chartData.Categories.Add("URL List");

        // short circuit the process if there's nothing to do
        if (urlGapsCounts.Count == 0) return chartData;

        // First throws when no row has this Name, so renaming an alias in the SQL without changing
        // the matching lookup makes Execute fail.
        var totalCountRow = urlGapsCounts.First(r => string.Equals(r.Name, "Total", StringComparison.Ordinal));

        var missingSeries = new ChartSeries { Name = "Missing" };
        var foundSeries = new ChartSeries { Name = "Found" };

        var foundInCrawlIntValue = urlGapsCounts
            .First(r => string.Equals(r.Name, "FoundInCrawl", StringComparison.Ordinal)).IntValue;
        foundSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Crawler", Y = foundInCrawlIntValue, X = 0
        });
        // Missing is Total minus Found, e.g. 120 pages in total with 100 crawled gives 20 missing;
        // when the source found nothing, the Missing bar is 0 rather than the full total.
        missingSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Crawler",
            Y = foundInCrawlIntValue > 0 ? totalCountRow.IntValue - foundInCrawlIntValue : 0,
            X = 0
        });

        var foundInSitemapIntValue = urlGapsCounts
            .First(r => string.Equals(r.Name, "FoundInSitemap", StringComparison.Ordinal)).IntValue;
        foundSeries.Data.Add(new ChartSeriesData()
        {
            Category = "XML Sitemaps", Y = foundInSitemapIntValue, X = 1
        });
        missingSeries.Data.Add(new ChartSeriesData()
        {
            Category = "XML Sitemaps",
            Y = foundInSitemapIntValue > 0 ? totalCountRow.IntValue - foundInSitemapIntValue : 0,
            X = 1
        });


        var foundInGoogleAnaIntValue = urlGapsCounts
            .First(r => string.Equals(r.Name, "FoundInGoogleAnalytics", StringComparison.Ordinal)).IntValue;
        foundSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Analytics", Y = foundInGoogleAnaIntValue, X = 2
        });
        missingSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Analytics",
            Y = foundInGoogleAnaIntValue > 0 ? totalCountRow.IntValue - foundInGoogleAnaIntValue : 0,
            X = 2
        });

        // The Google Search Analytics category is filled from the FoundInGoogleSearchConsole row.
        var foundInGoogleSearchConsoleIntValue = urlGapsCounts
            .First(r => string.Equals(r.Name, "FoundInGoogleSearchConsole", StringComparison.Ordinal)).IntValue;
        foundSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Search Analytics", Y = foundInGoogleSearchConsoleIntValue, X = 3
        });
        missingSeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Search Analytics",
            Y = foundInGoogleSearchConsoleIntValue > 0 ? totalCountRow.IntValue - foundInGoogleSearchConsoleIntValue : 0,
            X = 3
        });

        var foundInUrlListIntValue = urlGapsCounts
            .First(r => string.Equals(r.Name, "FoundInUrlList", StringComparison.Ordinal)).IntValue;
        foundSeries.Data.Add(new ChartSeriesData()
        {
            Category = "URL List", Y = foundInUrlListIntValue, X = 4
        });
        missingSeries.Data.Add(new ChartSeriesData()
        {
            Category = "URL List",
            Y = foundInUrlListIntValue > 0 ? totalCountRow.IntValue - foundInUrlListIntValue : 0,
            X = 4
        });

        // Series are added in the order Found, Only, Missing, even though Missing was filled
        // alongside Found above.
        chartData.Series.Add(foundSeries);

        // Only counts pages that this one source found and no other source did.
        var onlySeries = new ChartSeries { Name = "Only" };
        onlySeries.Data.Add(new ChartSeriesData()
        {
            Category = "Crawler",
            Y = urlGapsCounts.First(r => string.Equals(r.Name, "OnlyFoundInCrawl", StringComparison.Ordinal)).IntValue,
            X = 0
        });
        onlySeries.Data.Add(new ChartSeriesData()
        {
            Category = "XML Sitemaps",
            Y = urlGapsCounts.First(r => string.Equals(r.Name, "OnlyFoundInSitemap", StringComparison.Ordinal))
                .IntValue,
            X = 1
        });
        onlySeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Analytics",
            Y = urlGapsCounts.First(r => string.Equals(r.Name, "OnlyFoundInGoogleAnalytics", StringComparison.Ordinal))
                .IntValue,
            X = 2
        });
        onlySeries.Data.Add(new ChartSeriesData()
        {
            Category = "Google Search Analytics",
            Y = urlGapsCounts.First(r => string.Equals(r.Name, "OnlyFoundInGoogleSearchConsole", StringComparison.Ordinal)).IntValue,
            X = 3
        });
        onlySeries.Data.Add(new ChartSeriesData()
        {
            Category = "URL List",
            Y = urlGapsCounts.First(r => string.Equals(r.Name, "OnlyFoundInUrlList", StringComparison.Ordinal))
                .IntValue,
            X = 4
        });

        chartData.Series.Add(onlySeries);
        chartData.Series.Add(missingSeries);

        return chartData;
    }
}
