/*
 * Rebuilds the SpellingError summary table from the Spelling rows and reports progress through the
 * message callback at 1 and at 100 out of 100.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Commands;

public class InsertSpellingErrorsCommand : ProcessDatabaseCommand
{
    public InsertSpellingErrorsCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) :
        base(message, cancellationToken)
    {
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        SendMessage("Processing Spelling Errors", 1, 100);

        // Before (re-)inserting spelling errors, we delete first
        databaseSession.Execute((connection, transaction) =>
        {
            connection.Execute("DELETE FROM SpellingError", transaction);
        });

        databaseSession.Execute((connection, transaction) =>
        {
            // Gives one row per word and language. Urls counts the grouped Spelling rows, Count
            // sums their counts, and ExampleUrl is a Url whose hash matches one row of the group.
            // For example, three rows for one word with counts 2, 1 and 4 give Urls 3 and Count 7.
            connection.Execute(
                @"INSERT INTO SpellingError (Word, Urls, Count, LanguageCode, ExampleUrl)
                                        SELECT s.Word, COUNT(0), SUM(s.Count), LanguageCode, (SELECT Url FROM UrlResource u WHERE u.UrlHash = s.UrlHash LIMIT 1)
                                        FROM Spelling s
                                        GROUP BY s.Word, s.LanguageCode", transaction);
        });

        SendMessage("Finished Processing Spelling Errors", 100, 100);
    }
}
