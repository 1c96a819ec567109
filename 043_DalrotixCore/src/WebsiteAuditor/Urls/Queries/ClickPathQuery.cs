/*
 * Builds the click path for one crawled URL by following parent links from that URL back toward
 * the crawl root. Execute loads the starting UrlResource row by hash, then repeatedly loads the
 * row named by its ParentUrlHash. Rows are added in that order, so the list begins with the
 * requested URL and ends with the root. Each row's enum columns are turned into display strings.
 * AddLink attaches details of the link from the parent page, but only for anchor and seed-list
 * sources.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class ClickPathQuery(
    long urlHash,
    WebsiteAuditCrawl websiteAuditCrawl
) : IDatabaseQuery<List<ClickPathQuery.ClickPathUrl>>
{
    private readonly long _urlHash = urlHash;
    
    public List<ClickPathUrl> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Finds the link on the parent page whose target is this URL; ORDER BY Id with LIMIT 1
        // picks the earliest stored link when the parent links to it more than once.
        const string firstLinkSql = """
                                      SELECT l.Href, l.AnchorText AS Text, l.IsNofollow, l.Location, l.IsImage
                                      FROM Link l
                                      WHERE l.HrefHash = @UrlHash AND l.ParentUrlHash = @ParentUrlHash
                                      ORDER BY l.Id
                                      LIMIT 1
                                    """;
        
        const string fetchUrlSql = "SELECT Url, UrlHash, ParentUrlHash, Depth, HttpStatus, IndexableStatus as IndexableStatusValue, UrlSource as UrlSourceValue, CrawlSource as CrawlSourceValue FROM UrlResource WHERE UrlHash = @UrlHash LIMIT 1";
        
        List<ClickPathUrl> clickPath = [];

        ClickPathUrl? url = connection.Query<ClickPathUrl>(fetchUrlSql, new { UrlHash = _urlHash }, transaction)
            .FirstOrDefault();
        
        // An unknown hash gives an empty list rather than null.
        if (url == null)
        {
            return clickPath;
        }
        
        // The raw enum values are mapped straight from the aliased columns, and their names are
        // passed through SplitCamelCase to fill the string properties the caller reads.
        url.CrawlSource = url.CrawlSourceValue.ToString().SplitCamelCase();
        url.UrlSource = url.UrlSourceValue.ToString().SplitCamelCase();
        url.IndexableStatus = url.IndexableStatusValue.ToString().SplitCamelCase();
        AddLink(connection, transaction, url, firstLinkSql);
        clickPath.Add(url);

        // A ParentUrlHash of 0 marks a root URL, so the path is just this one entry.
        if (url.ParentUrlHash == 0)
        {
            return clickPath;
        }

        long parentHash = url.ParentUrlHash;
        // Each pass loads the current parent, appends it, and moves one level up. The loop stops
        // when a parent row is missing or a row's ParentUrlHash is 0. For example, C with parent B
        // and B with parent A, where A's parent hash is 0, gives [C, B, A].
        while (true)
        {
            url = connection.Query<ClickPathUrl>(fetchUrlSql, new { UrlHash = parentHash }, transaction).FirstOrDefault();
            
            if (url == null)
            {
                break;
            }
            
            url.CrawlSource = url.CrawlSourceValue.ToString().SplitCamelCase();
            url.UrlSource = url.UrlSourceValue.ToString().SplitCamelCase();
            url.IndexableStatus = url.IndexableStatusValue.ToString().SplitCamelCase();
            AddLink(connection, transaction, url, firstLinkSql);
            clickPath.Add(url);

            if (url.ParentUrlHash == 0)
            {
                break;
            }
            
            parentHash = url.ParentUrlHash;
        }

        return clickPath;
    }

    private static void AddLink(IDbConnection connection, IDbTransaction? transaction, ClickPathUrl url, string firstLinkSql)
    {
        // Only URLs reached through an anchor or listed as seeds are looked up in Link; every
        // other source leaves Link null.
        if (url.UrlSourceValue != UriSource.Anchor && url.UrlSourceValue != UriSource.SeedList)
        {
            return;
        }
        
        ClickPathLink? linkDetails = connection.Query<ClickPathLink>(
                firstLinkSql,
                new
                {
                    UrlHash = url.UrlHash,
                    ParentUrlHash = url.ParentUrlHash
                }, transaction)
            .FirstOrDefault();

        // With no matching link row, Link stays null and the URL is still kept in the path.
        if (linkDetails == null)
        {
            return;
        }

        url.Link = new ClickPathLink
        {
            Href = linkDetails.Href,
            Text = linkDetails.Text,
            IsNofollow = linkDetails.IsNofollow,
            Location = linkDetails.Location,
            IsImage = linkDetails.IsImage,
        };
    }
    
    /// <summary>
    /// Adds readable source and status text, plus the optional incoming link, to the columns mapped
    /// from UrlResource.
    /// </summary>
    public sealed record ClickPathUrl : ClickPathUrlDto
    {
        public string CrawlSource { get; set; } = null!;
        public string UrlSource { get; set; } = null!;
        public string IndexableStatus { get; set; } = null!;
        public ClickPathLink? Link { get; set; }
    }

    public sealed record ClickPathLink
    {
        public string Href { get; set; } = null!;
        public string Text { get; set; } = null!;
        public bool IsNofollow { get; set; }
        public LinkLocation Location { get; set; }
        public bool IsImage { get; set; }
    }
    
    /// <summary>
    /// The SQL aliases IndexableStatus, UrlSource and CrawlSource onto the *Value properties so
    /// Dapper can fill them.
    /// </summary>
    public record ClickPathUrlDto
    {
        public int Depth { get; set; }
        public string Url { get; set; } = null!;
        
        /// <summary>
        /// Both hashes are written to JSON through LongToStringConverter.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        
        [JsonConverter(typeof(LongToStringConverter))]
        public long ParentUrlHash { get; set; }
        public int? HttpStatus { get; set; }
        public CrawlSource CrawlSourceValue { get; set; }
        public UriSource UrlSourceValue { get; set; }
        public IndexableStatus IndexableStatusValue { get; set; }
    }
}
