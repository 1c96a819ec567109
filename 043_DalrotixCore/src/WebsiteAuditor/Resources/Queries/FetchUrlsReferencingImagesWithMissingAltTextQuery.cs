/*
 * Returns one page of image URLs that a parent page references and that are flagged as missing alt
 * text. A flag can also limit results to rows whose FileByteSize is at least 5.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchUrlsReferencingImagesWithMissingAltTextQuery : IDatabaseQuery<IEnumerable<FetchUrlsReferencingImagesWithMissingAltTextQuery.ReferencingUrlWithMissingAltText>>
{
    private readonly long _urlHash;
    private readonly int _pageSize;
    private readonly int _pageIndex;
    private readonly bool _limitFileSize;

    public FetchUrlsReferencingImagesWithMissingAltTextQuery(long urlHash, int pageSize, int pageIndex, bool limitFileSize)
    {
        _urlHash = urlHash;
        // A zero size or index becomes 1, so page 0 is read as the first page instead of giving an
        // offset of minus one page.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
        _limitFileSize = limitFileSize;
    }

    public IEnumerable<ReferencingUrlWithMissingAltText> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Pages are 1-based: index 3 with size 20 gives offset 40.
        var offset = (_pageIndex - 1) * _pageSize;

        // When the size filter is off, the interpolated null inserts nothing, so the WHERE clause
        // stays unchanged. Size and offset are written into the SQL text, while the hash goes in
        // as a parameter.
        return connection.Query<ReferencingUrlWithMissingAltText>(
            $"SELECT u.Url FROM Resource r JOIN UrlResource u ON u.UrlHash = r.UrlHash WHERE r.ParentUrlHash = @UrlHash AND MissingAltText = 1 {(_limitFileSize ? " AND FileByteSize >= 5 " : null)} LIMIT {_pageSize} OFFSET {offset}",
            new { UrlHash = _urlHash }, transaction);
    }

    public sealed class ReferencingUrlWithMissingAltText
    {
        public string Url { get; set; }
    }
}
