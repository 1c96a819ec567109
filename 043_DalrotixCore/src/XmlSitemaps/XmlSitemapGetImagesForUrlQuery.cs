using System.Collections.Generic;
using System.Data;

using Dalrotix.Core.Data;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.XmlSitemaps
{
	internal class XmlSitemapGetImagesForUrlQuery : IDatabaseQuery<IEnumerable<XmlSitemapUrl>>
	{
		readonly string _parentUrlHash;
		readonly int _maxIncomingReferences;
		// Decided to not limit by content type, using the UriSource instead in case anyone is creating their own resource images of a different type
		readonly List<UriSource> _uriSources = new List<UriSource> { UriSource.ImageTag, UriSource.StyleSheetImage, UriSource.PictureTag, UriSource.ImageSrcSet, UriSource.PictureSrcSet };

		public XmlSitemapGetImagesForUrlQuery(string parentUrlHash, int maxIncomingReferences)
		{
			this._parentUrlHash = parentUrlHash;
			this._maxIncomingReferences = maxIncomingReferences;
		}

		/// <summary>
		/// At most 1000 images per url. Dapper expands the UriSources list for the IN clause.
		/// </summary>
		public IEnumerable<XmlSitemapUrl> Execute(IDbConnection connection, IDbTransaction transaction)
		{
			// looks complex but just a join in a select
			const string sql = @"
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
                LIMIT {0}";

			// The only placeholder is the limit number, which is formatted in. All other values
			// are passed as parameters.
			return Dapper.SqlMapper.Query<XmlSitemapUrl>(connection, string.Format(sql, 1000), new { ParentUrlHash = this._parentUrlHash, MaxIncomingReferences = this._maxIncomingReferences, UriSources = this._uriSources });
		}
	}
}
