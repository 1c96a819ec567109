/*
 * Rebuilds the WebsiteAuditApplication summary from UrlWappalyzerApplication rows in four reported
 * steps: count rows per application hash, fill name, website, icon and category from the static
 * Wappalyzer data, then replace the table.
 */
using System.Collections.Frozen;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Wappalyzer.Commands;

public sealed class WappalyzerApplicationsProcessCommand(
	Action<string, int, int, int> message,
	CancellationToken cancellationToken
) : ProcessDatabaseCommand(message, cancellationToken)
{
	public override void Execute(IDatabaseSession databaseSession)
	{
		var x = databaseSession.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlWappalyzerApplication");
		// No source rows: returns before any progress message, leaving the old table as is.
		if (x is 0)
		{
			return;
		}

		SendMessage("Processing Technology Information", 1, 4);

		var apps = WappalyzerClient.Apps.ToFrozenDictionary();
		var catg = WappalyzerClient.Categories.ToFrozenDictionary();
		var db = databaseSession.Query(static (connection, transaction) => connection.Query<WebsiteAuditApplication>(
			"SELECT ApplicationNameHash, COUNT(0) as Count FROM UrlWappalyzerApplication GROUP BY ApplicationNameHash",
			transaction: transaction
		).AsList());

		SendMessage("Updating Technology Information", 2, 4);

		foreach (var application in db)
		{
			// Hashes missing from the bundled data are still saved, with only hash and count set.
			if (!apps.TryGetValue(application.ApplicationNameHash, out var app))
			{
				continue;
			}

			application.Name = app.Name;
			application.Website = app.Website;
			application.Icon = !string.IsNullOrEmpty(app.Icon) ? app.Icon : "default.svg";

			var categories = app.CategoryIds;
			if (categories is not { Length: > 0 })
			{
				continue;
			}

			// Only the first category id is kept; apps with no ids keep CategoryId 0 and a null
			// Category.
			application.CategoryId = app.CategoryIds[0];
			if (catg.TryGetValue(application.CategoryId, out var category))
			{
				application.Category = category.Name;
			}
		}

		SendMessage("Saving Technology Information", 3, 4);

		// Deleting first leaves the table holding exactly this run's rows.
		Execute(databaseSession, "DELETE FROM WebsiteAuditApplication");

		var query = SqliteSqlBuilder.Insert<WebsiteAuditApplication>();
		Execute(databaseSession, query, db);

		SendMessage("Finished Updating Technology Information", 4, 4);
	}
}
