/*
 * Creates the LinkStats table, keyed by HrefHash, if it is not already there.
 */
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

public sealed class CreateLinkStatsTableCommand : ISqliteCommand<bool>
{
    /// <summary>
    /// WITHOUT ROWID stores rows ordered by the HrefHash primary key itself, which is the column
    /// the insert's conflict clause and the update's WHERE clause use. IF NOT EXISTS makes
    /// rerunning harmless. IncomingLinksAreMixOfFollowAndNofollow is not written by the insert or
    /// update commands.
    /// </summary>
    private static readonly string Sql = @"CREATE TABLE IF NOT EXISTS LinkStats (
                HrefHash INTEGER PRIMARY KEY,
                InternalInlinkCount INTEGER,
                InternalInlinkUrlCount INTEGER,
                InternalFollowInlinkCount INTEGER,
                InternalFollowedInlinkUrlCount INTEGER,
                InternalNofollowedInlinkUrlCount INTEGER,
                InternalNofollowInlinkCount INTEGER,
                InternalFollowContentInlinkCount INTEGER,
                InternalNofollowContentInlinkCount INTEGER,
                IncomingLinksAreMixOfFollowAndNofollow INTEGER,
                FollowInlinksWithNonDescriptiveText INTEGER,
                JavaScriptLinkCount INTEGER,
                Total INTEGER
            ) WITHOUT ROWID;
        ";

    public string CommandName => "CreateLinkStatsTableCommand";
    
    public bool Execute(SqliteCommand command)
    {
        command.CommandText = Sql;

        return command.ExecuteScalar() != null;
    }
}
