using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using ZLinq;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

/// <summary>
/// Inserts each link that has a hash, reusing one prepared command text and one parameter set for
/// every row.
/// </summary>
public sealed class BatchInsertHrefNodeUrlTextHashCommand : ISqliteCommand<int>
{
    private readonly IEnumerable<Link> _links;

    /// <summary>
    /// The template is static, so it is shared by every instance and thread. It is built once, on
    /// first use, without a lock.
    /// </summary>
    private static List<SqliteParameter> _parameters;
    
    private static readonly string Sql = """

                                             INSERT INTO Links
                                             (
                                                HtmlNodeUrlTextHash,
                                                IsInternal,
                                                Location,
                                                ContainsBookmark
                                             )
                                             VALUES
                                             (
                                                 @HtmlNodeUrlTextHash,
                                                 @IsInternal,
                                                 @Location,
                                                 @ContainsBookmark
                                             )
                                         """;

    public string CommandName => "InsertHrefNodeUrlTextHashCommand";

    public BatchInsertHrefNodeUrlTextHashCommand(IEnumerable<Link> links) => _links = links;

    public int Execute(SqliteCommand command)
    {
        BuildParameters(command);
        
        command.CommandText = Sql;

        // Links that are null, or that have no hash, are skipped.
        foreach (var link in _links)
        {
            var htmlNodeUrlTextHash = link?.HtmlNodeUrlTextHash;

            if (htmlNodeUrlTextHash.HasValue)
            {
                // Any failure on a single row is swallowed, for example a duplicate key, so one
                // bad row does not stop the batch.
                try
                {
                    command.Parameters["@HtmlNodeUrlTextHash"].Value = link.HtmlNodeUrlTextHash;
                    command.Parameters["@IsInternal"].Value = link.IsInternal;
                    command.Parameters["@Location"].Value = link.Location.GetValueOrDefault();
                    command.Parameters["@ContainsBookmark"].Value = link.ContainsBookmark.GetValueOrDefault();
                    
                    command.ExecuteNonQuery();
                }
                catch 
                {
                    // ignored
                }
            }
        }
        
        // The return counts every input link, including skipped and failed ones, not the number of
        // rows inserted. It also enumerates _links a second time.
        return _links.AsValueEnumerable().Count();
    }
    
    private static void BuildParameters(SqliteCommand command)
    {
        if (_parameters == null)
        {
            _parameters = [];
            
            var parameter1 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@HtmlNodeUrlTextHash");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = parameter1.ParameterName,
                DbType = parameter1.DbType,
                SqliteType = parameter1.SqliteType,
                Value = parameter1.Value,
                IsNullable = parameter1.IsNullable
            });
            
            var parameter2 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsInternal");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = parameter2.ParameterName,
                DbType = parameter2.DbType,
                SqliteType = parameter2.SqliteType,
                Value = parameter2.Value,
                IsNullable = parameter2.IsNullable
            });
            
            var parameter3 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Location");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = parameter3.ParameterName,
                DbType = parameter3.DbType,
                SqliteType = parameter3.SqliteType,
                Value = parameter3.Value,
                IsNullable = parameter3.IsNullable
            });
            
            var parameter4 = SqliteDatabaseHelper.CreateIntegerCommandParameter("@ContainsBookmark");
            _parameters.Add(new SqliteParameter
            {
                ParameterName = parameter4.ParameterName,
                DbType = parameter4.DbType,
                SqliteType = parameter4.SqliteType,
                Value = parameter4.Value,
                IsNullable = parameter4.IsNullable
            });
        } 
        
        // The same SqliteParameter instances are added to every command that runs this. A
        // parameter can belong to only one collection, so this relies on each command being
        // discarded or cleared before the next use.
        command.Parameters.AddRange(_parameters);
    }
}
