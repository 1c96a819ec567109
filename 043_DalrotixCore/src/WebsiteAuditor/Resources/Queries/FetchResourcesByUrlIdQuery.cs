/*
 * Loads, in a single query, every resource row referenced by one parent page, identified by its
 * URL hash, together with URL-level facts from the matching UrlResource row. Rows map onto the
 * nested Resource class. It extends the shared Resource entity with content type, minification,
 * reference count and compression, all taken from UrlResource. The insight query in this namespace
 * reuses the same nested class for its narrower column set.
 */
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Queries;

public sealed class FetchResourcesByUrlIdQuery : IDatabaseQuery<List<FetchResourcesByUrlIdQuery.Resource>>
{
    private readonly long _urlHash;

    public FetchResourcesByUrlIdQuery(long urlHash)
    {
        _urlHash = urlHash;
    }

    public List<Resource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The left join keeps resources that have no UrlResource row and leaves the u columns null
        // for them; DISTINCT then collapses identical joined rows. CachePolicy uses the resource's
        // own value and falls back to UrlResource.Expires when that value is null.
        var query = @"SELECT DISTINCT u.Id,
                        r.UrlHash,
                        u.Url,
                        u.IsMinified,
                        u.IncomingResourceReferences,
                        u.Compression,
                        r.Source,
                        u.ContentType,
                        r.InSource,
                        r.IsInternal,
                        r.IsScaledImage,
                        r.IsProtocolRelative,
                        r.MissingAltText,
                        r.AltText,
                        r.ClientWidth,
                        r.ClientHeight,
                        r.NaturalWidth,
                        r.NaturalHeight,
                        r.IsOffScreen,
                        r.IsHidden,
                        r.DisplayWidth,
                        r.DisplayHeight,
                        r.MissingDimensions,
                        r.AttributeWidth,
                        r.AttributeHeight,
                        r.DeferOffScreen,
                        r.IsPicture,
                        r.IsCss,
                        r.TotalPixels,
                        r.VisiblePixels,
                        r.WastedRatio,
                        r.Loading,
                        r.TotalBytes,
                        r.EncodedBytes,
                        r.WastedBytes,
                        r.WastedPercentage,
                        r.NextGenFormatSaving,
                        r.EfficientAnimatedContentSavings,
                        r.EncodingImageSaving,
                        r.PotentialRenderBlockingSavings,
                        r.FailedFontDisplayUrls,
                        CASE WHEN r.CachePolicy IS NULL THEN u.Expires ELSE r.CachePolicy END as CachePolicy
                        FROM Resource r
                        LEFT JOIN UrlResource u ON r.UrlHash = u.UrlHash
                        WHERE r.ParentUrlHash = @UrlHash";

        // AsList returns the query result as a List, the type the interface requires.
        return connection.Query<Resource>(query, param: new { UrlHash = _urlHash }, transaction: transaction).AsList();
    }

    public sealed class Resource : Dalrotix.Core.WebsiteAuditor.Resources.Resource
    {
        public ContentType ContentType { get; set; }

        public bool IsMinified { get; set; }

        public int IncomingResourceReferences { get; set; }

        /// <summary>
        /// Nullable, so a row without a compression value can still be stored.
        /// </summary>
        public Compression? Compression { get; set; }
    }
}
