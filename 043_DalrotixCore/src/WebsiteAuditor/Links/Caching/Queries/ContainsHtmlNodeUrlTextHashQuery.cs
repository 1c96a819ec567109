/*
 * Answers whether any row in the Links table has a given HtmlNodeUrlTextHash. The hash is fixed at
 * construction through QueryParams, and Execute fills the command text and parameter on the
 * SqliteCommand it is given.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;


namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Queries;

public sealed class ContainsHtmlNodeUrlTextHashQuery : ISqliteQuery<bool>
{
    private readonly QueryParams _queryParams;
    
    private static readonly string Sql = $"SELECT EXISTS(SELECT 1 FROM Links WHERE HtmlNodeUrlTextHash = @HtmlNodeUrlTextHash LIMIT 1)";

    public string QueryName => nameof(ContainsHtmlNodeUrlTextHashQuery);

    public ContainsHtmlNodeUrlTextHashQuery(QueryParams queryParams)
    {
        _queryParams = queryParams;
    }
    
    public bool Execute(SqliteCommand command)
    {
        command.CommandText = Sql;
        command.Parameters.AddWithValue("@HtmlNodeUrlTextHash", _queryParams.HtmlNodeUrlTextHash);

        var value = command.ExecuteScalar();

        // EXISTS yields 1 or 0, which Microsoft.Data.Sqlite returns as a boxed long; a null
        // scalar, or any value other than 1, gives false.
        if (value != null)
        {
            return (long) value == 1;
        }

        return false;
    }

    public struct QueryParams
    {
        public long HtmlNodeUrlTextHash { get; set; }
    }
}
