/*
 * Brings names and comparison data into the current audit's HtmlTemplate rows, matching by
 * TemplateNumber. Names come from the host's WebsiteHtmlTemplate rows in the main database. Hint
 * statistics and counts come from the previous audit's HtmlTemplate table. A name is applied only
 * to rows not already marked Updated. The HtmlTemplate and UrlResource writes are then made
 * together in one databaseSession.Execute call.
 */
using System.Collections.Immutable;
using System.Data;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using System.Linq;

namespace Dalrotix.Core.HtmlTemplates.Commands;

public class UpdateNameFromPreviousAuditCommand(
    long websiteAuditCrawlId,
    string host,
    IMainDatabaseSession mainDatabaseSession,
    IProcessDatabaseSession previousAuditDatabaseSession,
    Action<string, int, int, int> message,
    CancellationToken cancellationToken)
    : ProcessDatabaseCommand(message, cancellationToken)
{
    private readonly string _host = host;
    private readonly IMainDatabaseSession _mainDatabaseSession = mainDatabaseSession;
    private readonly IProcessDatabaseSession _previousAuditDatabaseSession = previousAuditDatabaseSession;

    public override void Execute(IDatabaseSession databaseSession)
    {
        // With no previous-audit session, previousHtmlTemplates is null and the lookup further
        // down is skipped through "?.".
        var previousHtmlTemplates = _previousAuditDatabaseSession?.Query((connection, transaction) =>
            connection.Query<HtmlTemplate>(
                "Select TemplateNumber, Name, Updated, SerializedHintStatistics, Count FROM HtmlTemplate", transaction)
                ?.AsList());

        var templateQueryResult = _mainDatabaseSession.Query(
            (connection, transaction) =>
                connection.Query<WebsiteHtmlTemplate>(
                    @"Select TemplateNumber, Name FROM WebsiteHtmlTemplate WHERE Host = @Host",
                    new { Host = _host }, transaction));
        
        // When the host has no saved names the array is empty, and the name step below is skipped
        // for every template.
        var mainHtmlTemplates = templateQueryResult.Any() ? templateQueryResult.ToArray() : [];

        var currentHtmlTemplates = databaseSession.Query((connection, transaction) =>
                connection.Query<HtmlTemplate>("Select Id, TemplateNumber, Name, Updated FROM HtmlTemplate", transaction)
                    .AsList());

        var htmlTemplatesToUpdate = new List<HtmlTemplate>();
        foreach (var currentTemplate in currentHtmlTemplates)
        {
            var hasTemplateUpdated = false;
            // Rows already marked Updated, such as those renamed by UpdateHtmlTemplateNameCommand,
            // keep their current name.
            if (!currentTemplate.Updated && mainHtmlTemplates.Length > 0)
            {
                // The search is linear for each template. If the host has several rows with the
                // same number, the first one wins.
                var webTemplate = mainHtmlTemplates.FirstOrDefault(t =>
                    t.TemplateNumber == currentTemplate.TemplateNumber);
                if (webTemplate is not null && !string.IsNullOrEmpty(webTemplate.Name))
                {
                    currentTemplate.Name = webTemplate.Name;
                    currentTemplate.Updated = true;
                    hasTemplateUpdated = true;
                }
            }

            // The previous audit's current statistics become this audit's previous statistics, and
            // its Count becomes PreviousCount.
            var oldHtmlTemplate = previousHtmlTemplates?.FirstOrDefault(t => t.TemplateNumber == currentTemplate.TemplateNumber);
            if (oldHtmlTemplate is not null)
            {
                currentTemplate.SerializedPreviousHintStatistics = oldHtmlTemplate.SerializedHintStatistics;
                currentTemplate.PreviousCount = oldHtmlTemplate.Count;
                hasTemplateUpdated = true;
            }

            // A template is queued if it got a name, previous statistics, or both.
            if (hasTemplateUpdated)
            {
                htmlTemplatesToUpdate.Add(currentTemplate);
            }
        }

        databaseSession.Execute((connection, transaction) =>
        {
            // Runs once per queued template. The "Name <> @Name" guard makes this a no-op for
            // templates queued only for statistics, since their Name is unchanged.
            connection.Execute(@"UPDATE HtmlTemplate SET Name = @Name, Updated = 1 WHERE TemplateNumber = @TemplateNumber AND Name <> @Name",
                htmlTemplatesToUpdate, transaction);

            // The SELECT above does not read SerializedPreviousHintStatistics, so only values
            // assigned from the previous audit are non-empty here. A template whose old statistics
            // were empty keeps its stored PreviousCount, even though a count was assigned in
            // memory.
            var htmlTemplatesWhichHavePreviousAudit = currentHtmlTemplates
                .Where(h => !string.IsNullOrEmpty(h.SerializedPreviousHintStatistics)).ToImmutableArray();

            if (htmlTemplatesWhichHavePreviousAudit.Length > 0)
            {
                connection.Execute(@"UPDATE HtmlTemplate SET SerializedPreviousHintStatistics = @SerializedPreviousHintStatistics, PreviousCount = @PreviousCount WHERE Id = @Id",
                    htmlTemplatesWhichHavePreviousAudit, transaction);
            }

            // URL names follow the HtmlTemplate renames. The guard skips URL rows that already
            // carry the name.
            connection.Execute(
                    @"UPDATE UrlResource SET TemplateName = @Name WHERE TemplateNumber = @TemplateNumber AND TemplateName <> @Name",
                    htmlTemplatesToUpdate, transaction);
        });
    }
}
