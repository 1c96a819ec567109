/*
 * Reports whether any hreflang annotation has been stored, by counting HreflangAnnotation rows
 * within the caller's transaction and returning true when the count is above zero.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
	public sealed class WasHreflangFoundQuery : IDatabaseQuery<bool>
	{
		public WasHreflangFoundQuery(long websiteAuditCrawlId)
		{

		}

		public bool Execute(IDbConnection connection, IDbTransaction transaction)
		{
			int hreflangRowCount = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM HreflangAnnotation", null, transaction);

			return hreflangRowCount > 0;
		}
	}
}
