/*
 * Adds five indexes to the UrlResource table through ExecuteSafe calls on the given connection.
 * Each statement uses IF NOT EXISTS, so the command can run against a database that already has
 * some or all of these indexes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands {
	/// <summary>
	/// Version of the command that adds "missing" indexes
	/// </summary>
	public sealed class CreateAuditorIndexesCommandV3 : IDatabaseCommand {
		private readonly WebsiteAuditCrawl _websiteAuditCrawl;
		private readonly bool _analyze;
		
		public bool HasErrors { get; }
		public List<string> Errors { get; }
		
		public CreateAuditorIndexesCommandV3(WebsiteAuditCrawl websiteAuditCrawl, bool analyze) {
			_websiteAuditCrawl = websiteAuditCrawl;
			_analyze = analyze;
		}
		
		public void Execute(IDbConnection connection, IDbTransaction transaction) {
			connection.ExecuteSafe("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHash on UrlResource (UrlHash)");
			connection.ExecuteSafe("CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableStatus on UrlResource (IndexableStatus)");
			connection.ExecuteSafe("CREATE INDEX IF NOT EXISTS index_UrlResource_CrawlStatus on UrlResource (CrawlStatus)");
			// Because UrlType leads this composite index, it can serve filters on UrlType alone,
			// on UrlType with CrawlStatus, or on all three columns. The next index covers UrlType
			// with ContentType when CrawlStatus is not filtered.
			connection.ExecuteSafe("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType on UrlResource (UrlType, CrawlStatus, ContentType)");
			connection.ExecuteSafe("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_ContentType on UrlResource (UrlType, ContentType)");
		}
		
		public void Validate() { }
	}
}
