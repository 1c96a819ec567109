/*
 * Adds incoming link counts onto LinkStats rows that already exist, matching each item by its href
 * hash. Execute creates a fresh set of integer parameters on the given command, sets the UPDATE
 * text, then walks the items, overwriting every parameter value and running the statement once per
 * item. Items whose hash is zero are skipped, an item whose hash has no stored row changes
 * nothing, and an exception on one item is printed while the loop continues. The method returns
 * the number of input items rather than the number of rows changed.
 */
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using ZLinq;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

/// <summary>
/// Command object that carries a sequence of link stats and applies them as increments to stored
/// rows through one reused SqliteCommand.
/// </summary>
public sealed class BatchUpdateLinkStatsCommand : ISqliteCommand<int>
{
    /// <summary>
    /// Execute enumerates this twice, once to update and once to count.
    /// </summary>
    private readonly IEnumerable<LinkStatsStruct> _linkStats;

    /// <summary>
    /// Every count is summed with the incoming value. InternalInlinkCount and Total rise by exactly 1 per call,
    /// whatever the struct holds. For example, a stored InternalFollowInlinkCount of 2 with an
    /// incoming 1 becomes 3.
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

    public string CommandName => "BatchUpdateLinkStatsCommand";

    /// <summary>
    /// A null sequence throws ArgumentNullException here, so Execute never sees null.
    /// </summary>
    public BatchUpdateLinkStatsCommand(IEnumerable<LinkStatsStruct> linkStats)
    {
        _linkStats = linkStats ?? throw new ArgumentNullException(nameof(linkStats));
    }

    /// <summary>
    /// Unlike the insert command's cached template, parameters are created anew on every call and
    /// added straight to the command.
    /// </summary>
    public int Execute(SqliteCommand command)
    {
        // Each helper result is copied into a new SqliteParameter with its name, types, value and
        // nullability; the loop below sets the value per item.
        var p0 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@HrefHash");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p0.ParameterName, DbType = p0.DbType, SqliteType = p0.SqliteType, Value = p0.Value, IsNullable = p0.IsNullable
        });

        var p1 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalInlinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p1.ParameterName, DbType = p1.DbType, SqliteType = p1.SqliteType, Value = p1.Value, IsNullable = p1.IsNullable
        });

        var p2 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalInlinkUrlCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p2.ParameterName, DbType = p2.DbType, SqliteType = p2.SqliteType, Value = p2.Value, IsNullable = p2.IsNullable
        });

        var p3 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowInlinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p3.ParameterName, DbType = p3.DbType, SqliteType = p3.SqliteType, Value = p3.Value, IsNullable = p3.IsNullable
        });

        var p4 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowedInlinkUrlCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p4.ParameterName, DbType = p4.DbType, SqliteType = p4.SqliteType, Value = p4.Value, IsNullable = p4.IsNullable
        });

        var p5 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowContentInlinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p5.ParameterName, DbType = p5.DbType, SqliteType = p5.SqliteType, Value = p5.Value, IsNullable = p5.IsNullable
        });

        var p6 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowInlinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p6.ParameterName, DbType = p6.DbType, SqliteType = p6.SqliteType, Value = p6.Value, IsNullable = p6.IsNullable
        });

        var p7 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowedInlinkUrlCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p7.ParameterName, DbType = p7.DbType, SqliteType = p7.SqliteType, Value = p7.Value, IsNullable = p7.IsNullable
        });

        var p8 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowContentInlinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p8.ParameterName, DbType = p8.DbType, SqliteType = p8.SqliteType, Value = p8.Value, IsNullable = p8.IsNullable
        });

        var p9 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@JavaScriptLinkCount");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p9.ParameterName, DbType = p9.DbType, SqliteType = p9.SqliteType, Value = p9.Value, IsNullable = p9.IsNullable
        });

        var p10 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@FollowInlinksWithNonDescriptiveText");
        command.Parameters.Add(new SqliteParameter
        {
            ParameterName = p10.ParameterName, DbType = p10.DbType, SqliteType = p10.SqliteType, Value = p10.Value, IsNullable = p10.IsNullable
        });
        
        // The statement text only needs to be in place before the first ExecuteNonQuery in the
        // loop.
        command.CommandText = Sql;

        foreach (var linkStats in _linkStats)
        {
            // Zero-hash items are passed over without touching the database but still count in the
            // returned total.
            if (linkStats.HrefHash == 0)
            {
                // no href to add, so can't insert
                continue;
            }

            // Per-item try: a failing update is printed and the remaining items still run; earlier
            // updates are not undone here.
            try
            {
                // All parameters are overwritten on every pass, so each statement uses only the
                // current item's values.
                command.Parameters["@HrefHash"].Value = linkStats.HrefHash;

                command.Parameters["@InternalInlinkCount"].Value = linkStats.InternalInlinkCount;
                command.Parameters["@InternalInlinkUrlCount"].Value = linkStats.InternalInlinkUrlCount;
                command.Parameters["@InternalFollowInlinkCount"].Value = linkStats.InternalFollowInlinkCount;
                command.Parameters["@InternalFollowedInlinkUrlCount"].Value = linkStats.InternalFollowedInlinkUrlCount;
                command.Parameters["@InternalFollowContentInlinkCount"].Value = linkStats.InternalFollowContentInlinkCount;
                command.Parameters["@InternalNofollowInlinkCount"].Value = linkStats.InternalNofollowInlinkCount;
                command.Parameters["@InternalNofollowedInlinkUrlCount"].Value = linkStats.InternalNofollowedInlinkUrlCount;
                command.Parameters["@InternalNofollowContentInlinkCount"].Value = linkStats.InternalNofollowContentInlinkCount;
                command.Parameters["@JavaScriptLinkCount"].Value = linkStats.JavaScriptLinkCount;
                command.Parameters["@FollowInlinksWithNonDescriptiveText"].Value = linkStats.FollowInlinksWithNonDescriptiveText;

                // The affected-row count is discarded; an item whose hash is not stored updates
                // zero rows and raises no error.
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Only the console sees the exception; the caller gets no signal that an item
                // failed.
                Console.WriteLine(ex);
            }
        }

        // Returns the input length, not rows changed; for example, three items where one has hash
        // 0 and one has no stored row return 3 while only one row was updated.
        return _linkStats.AsValueEnumerable().Count();
    }
}
