/*
 * Sets WebsiteAuditCrawlId to one value in every row of every table listed in sqlite_master. A
 * table whose UPDATE throws, such as one without that column, is passed over and the loop goes on.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlIdsCommand : IDatabaseCommand
{
	readonly long _websiteAuditCrawlId;

	public bool HasErrors { get; }

	public List<string> Errors { get; }

	public UpdateWebsiteAuditCrawlIdsCommand(long websiteAuditCrawlId)
	{
		_websiteAuditCrawlId = websiteAuditCrawlId;
	}

	public void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		IEnumerable<string> tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type='table'");
		foreach (var table in tables)
		{
			try
			{
				// The table name is wrapped in double quotes with inner quotes doubled, so any
				// name is read as an identifier.
				connection.Execute($"UPDATE \"{table.Replace("\"", "\"\"")}\" SET WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
					new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction);
			}
			catch
			{
			}
		}
	}

	public static void Validate()
	{ }
}
