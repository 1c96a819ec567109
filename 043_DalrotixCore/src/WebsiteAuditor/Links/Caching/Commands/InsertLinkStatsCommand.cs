/*
 * Inserts a single LinkStats row for one link's statistics, leaving any existing row for the same
 * HrefHash as it is. Execute sets the SQL, binds ten values from the struct with AddWithValue and
 * runs the statement once.
 */
using Dalrotix.Data.Cqrs.Commands;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

public sealed class InsertLinkStatsCommand : ISqliteCommand<int>
{
    /// <summary>
    /// A struct held by value, so later changes to the caller's copy don't reach this command.
    /// </summary>
    private readonly LinkStatsStruct _linkStats;
        
    /// <summary>
    /// InternalInlinkCount and Total are the literal 1, so the struct's own InternalInlinkCount is
    /// not used and a new row always starts both counters at 1. Every other counter starts at the
    /// struct's value.
    /// </summary>
    private static readonly string Sql = @"            INSERT INTO LinkStats
            (
                        HrefHash,
                        InternalInlinkCount,
                        InternalInlinkUrlCount,
                        InternalFollowInlinkCount,
                        InternalFollowedInlinkUrlCount,
                        InternalNofollowedInlinkUrlCount,
                        InternalNofollowInlinkCount,
                        InternalFollowContentInlinkCount,
                        InternalNofollowContentInlinkCount,
                        FollowInlinksWithNonDescriptiveText,
                        JavaScriptLinkCount,
                        Total
            )
            VALUES
            (
                @HrefHash,
                1,
                @InternalInlinkUrlCount,
                @InternalFollowInlinkCount,
                @InternalFollowedInlinkUrlCount,
                @InternalNofollowedInlinkUrlCount,
                @InternalNofollowInlinkCount,
                @InternalFollowContentInlinkCount,
                @InternalNofollowContentInlinkCount,
                @FollowInlinksWithNonDescriptiveText,
                @JavaScriptLinkCount,
                1
            )
            ON CONFLICT(HrefHash)
            DO NOTHING";

    public string CommandName => "InsertLinkStatsCommand";
    
    public InsertLinkStatsCommand(LinkStatsStruct linkStats)
    {
        _linkStats = linkStats;
    }

    public int Execute(SqliteCommand command)
    {
        command.CommandText = Sql;

        // Unlike the batch insert, a zero HrefHash is not skipped here and is inserted as an
        // ordinary key.
        command.Parameters.AddWithValue("@HrefHash", _linkStats.HrefHash);
        command.Parameters.AddWithValue("@InternalInlinkUrlCount", _linkStats.InternalInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalFollowInlinkCount", _linkStats.InternalFollowInlinkCount);
        command.Parameters.AddWithValue("@InternalFollowedInlinkUrlCount", _linkStats.InternalFollowedInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalFollowContentInlinkCount", _linkStats.InternalFollowContentInlinkCount);
        command.Parameters.AddWithValue("@InternalNofollowInlinkCount", _linkStats.InternalNofollowInlinkCount);
        command.Parameters.AddWithValue("@InternalNofollowedInlinkUrlCount", _linkStats.InternalNofollowedInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalNofollowContentInlinkCount", _linkStats.InternalNofollowContentInlinkCount);
        command.Parameters.AddWithValue("@JavaScriptLinkCount", _linkStats.JavaScriptLinkCount);
        command.Parameters.AddWithValue("@FollowInlinksWithNonDescriptiveText", _linkStats.FollowInlinksWithNonDescriptiveText);
        
        // Returns 1 when the row is created and 0 when a row with this HrefHash already exists.
        // Exceptions are not caught here and reach the caller.
        return command.ExecuteNonQuery();
    }
}
