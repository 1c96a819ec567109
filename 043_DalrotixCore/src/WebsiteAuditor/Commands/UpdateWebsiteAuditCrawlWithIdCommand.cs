/*
 * Writes a WebsiteAuditCrawl through SqliteSqlBuilder.UpdateWithId, and turns the crawl's object
 * properties into their serialized text with Serialize. Execute leaves SerializedSettings,
 * SerializedHintStatistics, SerializedPreviousHintStatistics and SerializedPreAuditResults out
 * while they are null or empty. Serialize therefore has to run before Execute for those columns to
 * carry the current objects.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Json;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditCrawlWithIdCommand : DatabaseCommandBase
{
	readonly WebsiteAuditCrawl _websiteAuditCrawl;

	public UpdateWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl websiteAuditCrawl)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Only these four columns are checked. Every other column the builder includes is written
		// as it stands on the object.
		var excludeColumns = new List<string>();
		if (_websiteAuditCrawl.SerializedSettings.IsNullOrEmpty())
		{
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedSettings));
		}

		if (_websiteAuditCrawl.SerializedHintStatistics.IsNullOrEmpty())
		{
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedHintStatistics));
		}

		if (_websiteAuditCrawl.SerializedPreviousHintStatistics.IsNullOrEmpty())
		{
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreviousHintStatistics));
		}

		if (_websiteAuditCrawl.SerializedPreAuditResults.IsNullOrEmpty())
		{
			excludeColumns.Add(nameof(WebsiteAuditCrawl.SerializedPreAuditResults));
		}

		string sql = SqliteSqlBuilder.UpdateWithId<WebsiteAuditCrawl>(excludeColumns);

		connection.Execute(sql, _websiteAuditCrawl, transaction);
	}

	/// <summary>
	/// Each serialized property is set only when its source object is not null, so a null source
	/// leaves the earlier serialized text on the object unchanged.
	/// </summary>
	internal static void Serialize(WebsiteAuditCrawl websiteAuditCrawl)
	{
		// serialize before database methods
		if (websiteAuditCrawl.Settings is not null)
		{
			websiteAuditCrawl.SerializedSettings = websiteAuditCrawl.Settings.Serialize();

			if (websiteAuditCrawl.Settings.GoogleAnalyticsSettings is not null)
			{
				// The account Ids are copied into their own columns, but only when the matching
				// sub-settings exist.
				websiteAuditCrawl.GoogleAnalyticsAccountId = websiteAuditCrawl.Settings.GoogleAnalyticsSettings.GoogleAccountId;
			}

			if (websiteAuditCrawl.Settings.GoogleSearchConsoleSettings is not null)
			{
				websiteAuditCrawl.GoogleSearchConsoleAccountId =
					websiteAuditCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId;
			}
		}
		// PreAuditResults is serialized with no null check, unlike the properties after it.
		websiteAuditCrawl.SerializedPreAuditResults = websiteAuditCrawl.PreAuditResults.Serialize();
		if (websiteAuditCrawl.HintStatistics is not null)
		{
			websiteAuditCrawl.SerializedHintStatistics = JsonHelper.Serialize(websiteAuditCrawl.HintStatistics);
		}

		if (websiteAuditCrawl.WebsiteAuditProgress is not null)
		{
			websiteAuditCrawl.SerializedWebsiteAuditProgress = JsonHelper.Serialize(websiteAuditCrawl.WebsiteAuditProgress);
		}

		if (websiteAuditCrawl.SslValidatorResult is not null)
		{
			websiteAuditCrawl.SerializedSslValidatorResult = JsonHelper.Serialize(websiteAuditCrawl.SslValidatorResult);
		}

		if (websiteAuditCrawl.PreviousHintStatistics is not null)
		{
			websiteAuditCrawl.SerializedPreviousHintStatistics = JsonHelper.Serialize(websiteAuditCrawl.PreviousHintStatistics);
		}

		if (websiteAuditCrawl.CrawledLog is not null)
		{
			websiteAuditCrawl.SerializedCrawledLog = JsonHelper.Serialize(websiteAuditCrawl.CrawledLog);
		}
	}
}
