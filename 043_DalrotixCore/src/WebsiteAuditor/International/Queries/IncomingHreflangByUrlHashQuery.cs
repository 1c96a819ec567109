/*
 * Lists the pages that point at one URL through hreflang annotations. Dapper fills raw rows, and
 * each row becomes a display record with readable type and indexability text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
	public sealed class IncomingHreflangByUrlHashQuery : IDatabaseQuery<List<IncomingHreflangUrl>>
	{
		/// <summary>
		/// The target URL's hash; it is matched against HreflangAnnotation.UrlHash, so the linking
		/// page of each row is its ParentUrlHash.
		/// </summary>
		private readonly long _urlHash;

		public IncomingHreflangByUrlHashQuery(
			long websiteAuditCrawlId,
			long urlHash
		)
		{
			_urlHash = urlHash;
		}


        public List<IncomingHreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
		{
			const string sql = @"
                SELECT
                    h.UrlHreflang AS Hreflang,
                    h.Type AS TypeEnum,
                    COALESCE(u.Url, 'Not Crawled') AS Url,
                    COALESCE(u.HttpStatus, -1) AS HttpStatus,
                    COALESCE(u.IndexableStatus, -1) AS IndexableStatusEnum
                FROM HreflangAnnotation h
                LEFT JOIN UrlResource u ON u.UrlHash = h.ParentUrlHash
                WHERE h.UrlHash = @UrlHash";

			var raws = connection.Query<IncomingHreflangRaw>(
				sql,
				new { UrlHash = _urlHash },
				transaction).AsList();

			return raws
				.Select(r => new IncomingHreflangUrl
				{
					Hreflang = r.Hreflang,
					Type = r.TypeEnum.ToString().SplitCamelCase(),
					Url = r.Url,
					HttpStatus = r.HttpStatus,
					IndexableStatus = r.IndexableStatusEnum == -1
						? "Not Crawled"
						: ((IndexableStatus)r.IndexableStatusEnum).ToString().SplitCamelCase()
				})
				.ToList();
		}

		/// <summary>
		/// Dapper maps the SQL aliases onto these property names.
		/// </summary>
		private sealed record IncomingHreflangRaw
		{
			public string Hreflang { get; set; } = default!;

			public HreflangType TypeEnum { get; set; }

			public string Url { get; set; } = default!;

			public int HttpStatus { get; set; }

			public int IndexableStatusEnum { get; set; }
		}
	}
}
