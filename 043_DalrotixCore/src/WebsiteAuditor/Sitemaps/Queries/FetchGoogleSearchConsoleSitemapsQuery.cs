/*
 * Loads the Google Search Console sitemap tree from the database. Execute reads the top-level
 * rows, those whose GoogleSearchConsoleSitemapId is 0, ordered by Path. AddChildren then walks
 * them depth-first. For every row it attaches the Contents. For index sitemaps it also attaches
 * the rows whose GoogleSearchConsoleSitemapId equals the parent's Id, then recurses into them.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public class FetchGoogleSearchConsoleSitemapsQuery : ISavedDatabaseQuery<List<GoogleSearchConsoleSitemap>>
{
    public List<GoogleSearchConsoleSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT * FROM GoogleSearchConsoleSitemap WHERE GoogleSearchConsoleSitemapId = 0 ORDER BY Path";
        var sitemaps = connection.Query<GoogleSearchConsoleSitemap>(sql, null, transaction).AsList();

        AddChildren(connection, transaction, sitemaps);

        return sitemaps;
    }

    private static void AddChildren(IDbConnection connection, IDbTransaction transaction, List<GoogleSearchConsoleSitemap> sitemaps)
    {
        // Stops the recursion on a list that HasItems reports as empty.
        if (!sitemaps.HasItems()) return;

        foreach (var sitemap in sitemaps)
        {
            AddContents(connection, sitemap);
            // Only index sitemaps are queried for children; for other rows Sitemaps is not
            // assigned here.
            if (sitemap.IsSitemapsIndex)
            {
                sitemap.Sitemaps = connection.Query<GoogleSearchConsoleSitemap>("SELECT * FROM GoogleSearchConsoleSitemap WHERE GoogleSearchConsoleSitemapId = @GoogleSearchConsoleSitemapId", new { GoogleSearchConsoleSitemapId = sitemap.Id }, transaction).AsList();
                AddChildren(connection, transaction, sitemap.Sitemaps);
            }
        }
    }

    private static void AddContents(IDbConnection connection, GoogleSearchConsoleSitemap sitemap)
    {
        // Contents is filled for every sitemap, index or not, from the contents table keyed by the
        // same parent-link column.
        sitemap.Contents = connection.Query<GoogleSearchConsoleSitemapContents>("SELECT * FROM GoogleSearchConsoleSitemapContents WHERE GoogleSearchConsoleSitemapId = @GoogleSearchConsoleSitemapId", new { GoogleSearchConsoleSitemapId = sitemap.Id }).AsList();
    }
}
