/*
 * Writes one new LinkStats row per incoming item, keyed by its href hash, and leaves any row whose
 * HrefHash is already stored untouched because of the ON CONFLICT clause. Execute sets the INSERT
 * text and asks BuildParameters for ten integer parameters, copied from a static template list. It
 * then loops over the items, overwriting the parameter values and running the statement once per
 * item. Items with a zero hash are skipped, an exception on one row is printed while the loop
 * moves on, and the return value counts input items rather than rows written.
 */
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using ZLinq;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

/// <summary>
/// Command object that carries a sequence of link stats and, when Execute is given a SqliteCommand,
/// runs its INSERT once per usable item.
/// </summary>
public sealed class BatchInsertLinkStatsCommand : ISqliteCommand<int>
{
    /// <summary>
    /// Kept as passed in; Execute enumerates it twice, once to insert and once to count, so a
    /// lazily built sequence runs twice.
    /// </summary>
    private readonly IEnumerable<LinkStatsStruct> _linkStats;

    /// <summary>
    /// InternalInlinkCount and Total are the literal 1 rather than parameters, so a new row always
    /// starts at 1 for both, whatever the struct holds; the other nine counts come from the item.
    /// With DO NOTHING, an item whose hash is already stored leaves that row unchanged and raises
    /// no error.
    /// </summary>
    private static readonly string Sql = @"INSERT INTO LinkStats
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

    public string CommandName => "BatchInsertLinkStatsCommand";

    public BatchInsertLinkStatsCommand(IEnumerable<LinkStatsStruct> linkStats)
    {
        _linkStats = linkStats;
    }

    public int Execute(SqliteCommand command)
    {
        command.CommandText = Sql;
        
        BuildParameters(command);        

        foreach (var linkStats in _linkStats)
        {
            // Skipped items still count toward the value Execute returns.
            if (linkStats.HrefHash == 0)
            {
                // no href to add, so can't insert
                continue;
            }

            // The try is per item, so one failing row is written to the console and the remaining
            // items are still attempted; nothing is rethrown or rolled back here.
            try
            {
                // The same ten parameters serve every item; each pass overwrites all of their
                // values before the statement runs, so nothing carries over from the previous
                // item.
                command.Parameters["@HrefHash"].Value = linkStats.HrefHash;

                command.Parameters["@InternalInlinkUrlCount"].Value = linkStats.InternalInlinkUrlCount;
                command.Parameters["@InternalFollowInlinkCount"].Value = linkStats.InternalFollowInlinkCount;
                command.Parameters["@InternalFollowedInlinkUrlCount"].Value = linkStats.InternalFollowedInlinkUrlCount;
                command.Parameters["@InternalFollowContentInlinkCount"].Value = linkStats.InternalFollowContentInlinkCount;
                command.Parameters["@InternalNofollowInlinkCount"].Value = linkStats.InternalNofollowInlinkCount;
                command.Parameters["@InternalNofollowedInlinkUrlCount"].Value = linkStats.InternalNofollowedInlinkUrlCount;
                command.Parameters["@InternalNofollowContentInlinkCount"].Value = linkStats.InternalNofollowContentInlinkCount;
                command.Parameters["@JavaScriptLinkCount"].Value = linkStats.JavaScriptLinkCount;
                command.Parameters["@FollowInlinksWithNonDescriptiveText"].Value = linkStats.FollowInlinksWithNonDescriptiveText;

                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        // Counts every input item, including zero-hash skips, conflicts and failures; for example,
        // five items where one has hash 0 and two are already stored return 5, though at most two
        // rows were inserted.
        return _linkStats.AsValueEnumerable().Count();
    }

    /// <summary>
    /// Template parameters shared by every instance, filled on the first BuildParameters call and
    /// reused afterwards; only copies of them are added to a command.
    /// </summary>
    private static List<SqliteParameter> _parameters;
    /// <summary>
    /// Adds ten parameters to the given command, one per placeholder in Sql; Execute sets their
    /// values afterwards.
    /// </summary>
    private static void BuildParameters(SqliteCommand command)
    {
        // Filled only once; later calls go straight to copying the existing list.
        if (_parameters is null)
        {
            _parameters = [];
            
            // Each helper result is copied property by property into a new SqliteParameter, so the
            // template holds its own parameter objects.
            var p0 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@HrefHash");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p0.ParameterName, DbType = p0.DbType, SqliteType = p0.SqliteType, Value = p0.Value, IsNullable = p0.IsNullable
            });
            
            var p1 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalInlinkUrlCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p1.ParameterName, DbType = p1.DbType, SqliteType = p1.SqliteType, Value = p1.Value, IsNullable = p1.IsNullable
            });
            
            var p2 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowInlinkCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p2.ParameterName, DbType = p2.DbType, SqliteType = p2.SqliteType, Value = p2.Value, IsNullable = p2.IsNullable
            });
            
            var p3 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowedInlinkUrlCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p3.ParameterName, DbType = p3.DbType, SqliteType = p3.SqliteType, Value = p3.Value, IsNullable = p3.IsNullable
            });
            
            var p4 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalFollowContentInlinkCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p4.ParameterName, DbType = p4.DbType, SqliteType = p4.SqliteType, Value = p4.Value, IsNullable = p4.IsNullable
            });

            var p5 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowInlinkCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p5.ParameterName, DbType = p5.DbType, SqliteType = p5.SqliteType, Value = p5.Value, IsNullable = p5.IsNullable
            });
            
            var p6 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowedInlinkUrlCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p6.ParameterName, DbType = p6.DbType, SqliteType = p6.SqliteType, Value = p6.Value, IsNullable = p6.IsNullable
            });
            
            var p7 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalNofollowContentInlinkCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p7.ParameterName, DbType = p7.DbType, SqliteType = p7.SqliteType, Value = p7.Value, IsNullable = p7.IsNullable
            });
            
            var p8 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@JavaScriptLinkCount");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p8.ParameterName, DbType = p8.DbType, SqliteType = p8.SqliteType, Value = p8.Value, IsNullable = p8.IsNullable
            });
            
            var p9 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@FollowInlinksWithNonDescriptiveText");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = p9.ParameterName, DbType = p9.DbType, SqliteType = p9.SqliteType, Value = p9.Value, IsNullable = p9.IsNullable
            });
        }
        
        // Each command gets its own copies of the shared SqliteParameter definitions, so values
        // set in one batch stay on that batch's command.
        foreach (var p in _parameters)
        {
            command.Parameters.Add(new SqliteParameter
            {
                ParameterName = p.ParameterName, DbType = p.DbType, SqliteType = p.SqliteType, Value = p.Value, IsNullable = p.IsNullable
            });
        }
    }
}
