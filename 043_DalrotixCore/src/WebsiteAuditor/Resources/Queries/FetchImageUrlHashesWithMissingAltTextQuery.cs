/*
 * Reads one page of Url and UrlHash pairs from UrlResource rows that record at least one image
 * without alt text. The page is a LIMIT/OFFSET window built from the page size and the one-based
 * page index given at construction.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchImageUrlHashesWithMissingAltTextQuery : IDatabaseQuery<IEnumerable<FetchImageUrlHashesWithMissingAltTextQuery.ImageUrlHasheWithMissingAltText>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;

    public FetchImageUrlHashesWithMissingAltTextQuery(int pageSize, int pageIndex)
    {
        // Zero for either value becomes 1, and pages count from 1.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IEnumerable<ImageUrlHasheWithMissingAltText> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Size 20 and index 3 give offset (3-1)*20 = 40, so rows 41 to 60 are returned.
        var offset = (_pageIndex - 1) * _pageSize;
        return connection.Query<ImageUrlHasheWithMissingAltText>(
            $"SELECT Url, UrlHash FROM UrlResource WHERE ImagesWithoutAltText > 0 LIMIT {_pageSize} OFFSET {offset}", transaction: transaction);
    }

    public record ImageUrlHasheWithMissingAltText
    {
        public string Url { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
    }
}
