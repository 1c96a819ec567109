/*
 * Reads one page of image resources flagged as missing alt text, pairing each image URL with the
 * URL of the page that references it. Resource rows are joined to UrlResource twice: by
 * ParentUrlHash for the page and by UrlHash for the image.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

/// <summary>
/// Fetches images missing alt text, along with their parent page URLs, paginated
/// </summary>
public sealed class FetchImagesMissingAltTextWithPageUrlsQuery(int pageSize, int pageIndex)
    : IDatabaseQuery<IEnumerable<FetchImagesMissingAltTextWithPageUrlsQuery.ImageWithPageUrl>>
{
    /// <summary>
    /// A size or index of zero is raised to 1 here and in the next field, so page 0 and page 1
    /// return the same rows.
    /// </summary>
    private readonly int _pageSize = pageSize == 0 ? 1 : pageSize;
    private readonly int _pageIndex = pageIndex == 0 ? 1 : pageIndex;

    public IEnumerable<ImageWithPageUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Pages are 1-based: pageIndex 3 with pageSize 50 gives offset 100, returning rows 101 to
        // 150.
        var offset = (_pageIndex - 1) * _pageSize;
        return connection.Query<ImageWithPageUrl>(
            @"SELECT parent.Url AS HtmlUrl, image.Url AS ImageUrl
                  FROM Resource r
                  INNER JOIN UrlResource parent ON parent.UrlHash = r.ParentUrlHash
                  INNER JOIN UrlResource image ON image.UrlHash = r.UrlHash
                  WHERE r.MissingAltText = 1
                  AND r.Source IN (3, 4, 40)
                  LIMIT @PageSize OFFSET @Offset",
            new { PageSize = _pageSize, Offset = offset }, transaction);
    }

    public sealed class ImageWithPageUrl
    {
        public string HtmlUrl { get; set; }
        public string ImageUrl { get; set; }
    }
}
