/*
 * Fetches the image resources found on one page so that the sitemap generator can nest them under
 * that page's entry. Resource rows are joined to UrlResource by hash and filtered three ways: to
 * the given parent page hash, to the five image-related sources in the list, and to targets whose
 * incoming reference count is at most the given maximum. At most 1000 rows are returned, and
 * Dapper maps them onto XmlSitemapUrl.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Uris;
using Dalrotix.Core.XmlSitemaps.Generate;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.XmlSitemaps.Generate.Queries
{
    public sealed class XmlSitemapGetImagesForUrlQuery : IDatabaseQuery<IEnumerable<XmlSitemapUrl>>
    {
        private readonly string _parentUrlHash;
        private readonly int _maxIncomingReferences;



        /// <summary>
        /// Dapper expands this list into the IN clause, so each source becomes its own bound value.
        /// </summary>
        readonly List<UriSource> _uriSources = new()
        {
            UriSource.ImageTag, UriSource.StyleSheetImage, UriSource.PictureTag, UriSource.ImageSrcSet, UriSource.PictureSrcSet
        };

        public XmlSitemapGetImagesForUrlQuery(string parentUrlHash, int maxIncomingReferences)
        {
            _parentUrlHash = parentUrlHash;
            _maxIncomingReferences = maxIncomingReferences;
        }

        public IEnumerable<XmlSitemapUrl> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var queryTemplate = $@"
                SELECT
	                r.Id,
                    u.Url,
                    r.UrlHash,
                    r.AltText,
                    u.UrlType
                FROM
	                Resource r
                INNER JOIN 
	                UrlResource u on r.UrlHash = u.UrlHash
                WHERE
                    r.ParentUrlHash = @ParentUrlHash 
                    AND r.Source IN @UriSources
                    AND u.IncomingResourceReferences <= @MaxIncomingReferences
                LIMIT {1000}";

            var arguments = new
            {
                ParentUrlHash = _parentUrlHash,
                MaxIncomingReferences = _maxIncomingReferences,
                UriSources = _uriSources
            };

            // Columns map by name onto XmlSitemapUrl, and Depth and LastModified are not selected,
            // so they keep their defaults.
            return connection.Query<XmlSitemapUrl>(queryTemplate, arguments);
        }
    }
}
