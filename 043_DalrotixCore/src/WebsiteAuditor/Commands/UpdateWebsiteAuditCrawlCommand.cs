/*
 * Writes a WebsiteAuditCrawl row through an UPDATE built by SqliteSqlBuilder, leaving chosen
 * serialized-text columns out of the statement. With excludeSerializeFiles, the serialized
 * properties are nulled on the passed object and all of them are left out. Otherwise each one is
 * left out only while it is null or empty, so an unfilled property does not overwrite the text
 * already stored.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;
	readonly bool _excludeSerializeFiles;
	readonly bool _reauditingFailedUrls;

	public UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl websiteAuditCrawl, bool excludeSerializeFiles = false, bool reauditingFailedUrls = false)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
		_excludeSerializeFiles = excludeSerializeFiles;
		_reauditingFailedUrls = reauditingFailedUrls;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Rebuilt on every call, since the list depends on the object's state at that moment.
		var excludeColumns = new List<string>();
		if (_excludeSerializeFiles)
		{
			// These assignments also change the caller's object, not only what gets written.
			_websiteAuditCrawl.SerializedSettings = null;
			_websiteAuditCrawl.SerializedHintStatistics = null;
			_websiteAuditCrawl.SerializedFixedHintMessages = null;
			_websiteAuditCrawl.SerializedPreviousHintStatistics = null;
			_websiteAuditCrawl.SerializedPreAuditResults = null;
			_websiteAuditCrawl.SerializedPrintSettings = null;
			_websiteAuditCrawl.SerializedJobProcessStatistics = null;

			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedSettings));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedHintStatistics));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreviousHintStatistics));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreAuditResults));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreAuditResults));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPrintSettings));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedFixedHintMessages));
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedJobProcessStatistics));

		}
		else
		{
			// IsNullOrEmpty treats an empty string like null, so either one leaves the column out.
			if (_websiteAuditCrawl.SerializedSettings.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedSettings));
			}

			if (_websiteAuditCrawl.SerializedHintStatistics.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedHintStatistics));
			}

			// we want to keep the SerializedPreviousHintStatistics if we are simply re-auditing certain URLs
			// in order to re-run the hints
			if (_reauditingFailedUrls == false && _websiteAuditCrawl.SerializedPreviousHintStatistics.IsNullOrEmpty())
			{
				// During a re-audit, this column stays in the statement even when it is empty.
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreviousHintStatistics));
			}

			if (_websiteAuditCrawl.SerializedPreAuditResults.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreAuditResults));
			}

			if (_websiteAuditCrawl.SerializedPrintSettings.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPrintSettings));
			}

			if (_websiteAuditCrawl.SerializedFixedHintMessages.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedFixedHintMessages));
			}

			if (_websiteAuditCrawl.SerializedJobProcessStatistics.IsNullOrEmpty())
			{
				excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedJobProcessStatistics));
			}
		}

		// Dapper binds each remaining column from the property of the same name on the crawl.
		string sql = SqliteSqlBuilder.Update<WebsiteAuditCrawl>(excludeColumns);

		connection.Execute(sql, _websiteAuditCrawl, transaction);
	}
}
