/*
 * Applies one item's link counts to its stored LinkStats row, adding each count onto the existing
 * value and raising InternalInlinkCount and Total by 1, then reports how many rows matched the
 * hash.
 */
using Dalrotix.Data.Cqrs.Commands;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

/// <summary>
/// Single-item form of the batch update with the same SQL text, but with no zero-hash skip and no
/// exception handling, so errors reach the caller.
/// </summary>
public sealed class UpdateLinkStatsCommand : ISqliteCommand<int>
{
    private readonly LinkStatsStruct _linkStats;
        
    /// <summary>
    /// The counts are cumulative. InternalInlinkCount and Total each grow by 1 per call.
    /// </summary>
    private static readonly string Sql = @"    UPDATE LinkStats SET
        InternalInlinkCount = InternalInlinkCount + 1,
        InternalInlinkUrlCount = InternalInlinkUrlCount + @InternalInlinkUrlCount,
        InternalFollowInlinkCount = InternalFollowInlinkCount + @InternalFollowInlinkCount,
        InternalFollowedInlinkUrlCount = InternalFollowedInlinkUrlCount + @InternalFollowedInlinkUrlCount,
        InternalNofollowedInlinkUrlCount = InternalNofollowedInlinkUrlCount + @InternalNofollowedInlinkUrlCount,
        InternalNofollowInlinkCount = InternalNofollowInlinkCount + @InternalNofollowInlinkCount,
        InternalFollowContentInlinkCount = InternalFollowContentInlinkCount + @InternalFollowContentInlinkCount,
        InternalNofollowContentInlinkCount = InternalNofollowContentInlinkCount + @InternalNofollowContentInlinkCount,
        FollowInlinksWithNonDescriptiveText = FollowInlinksWithNonDescriptiveText + @FollowInlinksWithNonDescriptiveText,
        JavaScriptLinkCount = JavaScriptLinkCount + @JavaScriptLinkCount,
        Total = Total + 1
    WHERE HrefHash = @HrefHash;";

    public string CommandName => "UpdateLinkStatsCommand";
    
    public UpdateLinkStatsCommand(LinkStatsStruct linkStats)
    {
        _linkStats = linkStats;
    }

    /// <summary>
    /// Parameters are added with AddWithValue, so their types come from the struct's property
    /// values instead of the integer helper the batch commands use.
    /// </summary>
    public int Execute(SqliteCommand command)
    {
        command.CommandText = Sql;

        // A hash of 0 is sent as is and updates a row only if one is stored under 0.
        command.Parameters.AddWithValue("@HrefHash", _linkStats.HrefHash);
        command.Parameters.AddWithValue("@InternalInlinkCount", _linkStats.InternalInlinkCount);
        command.Parameters.AddWithValue("@InternalInlinkUrlCount", _linkStats.InternalInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalFollowInlinkCount", _linkStats.InternalFollowInlinkCount);
        command.Parameters.AddWithValue("@InternalFollowedInlinkUrlCount", _linkStats.InternalFollowedInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalFollowContentInlinkCount", _linkStats.InternalFollowContentInlinkCount);
        command.Parameters.AddWithValue("@InternalNofollowInlinkCount", _linkStats.InternalNofollowInlinkCount);
        command.Parameters.AddWithValue("@InternalNofollowedInlinkUrlCount", _linkStats.InternalNofollowedInlinkUrlCount);
        command.Parameters.AddWithValue("@InternalNofollowContentInlinkCount", _linkStats.InternalNofollowContentInlinkCount);
        command.Parameters.AddWithValue("@JavaScriptLinkCount", _linkStats.JavaScriptLinkCount);
        command.Parameters.AddWithValue("@FollowInlinksWithNonDescriptiveText", _linkStats.FollowInlinksWithNonDescriptiveText);
        
        // Returns the rows changed by the UPDATE, which is 0 when no row has this hash, so a
        // caller can tell a missing row from an applied one.
        return command.ExecuteNonQuery();
    }
}
