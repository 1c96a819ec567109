/*
 * Lists each distinct snippet KeyHash in JavaScriptSnippetResult once, as summaries whose header
 * and column names stay empty until the export fills them.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.JavaScriptSnippets.Queries
{
    /// <summary>
    /// One summary per snippet KeyHash found in JavaScriptSnippetResult.
    /// </summary>
    public class JavaScriptSnippetDataAggregateQuery : ISavedDatabaseQuery<List<JavaScriptSnippetSummary>>
    {
        public List<JavaScriptSnippetSummary> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // MIN(rowid) orders snippets by their first stored result.
            return connection.Query<JavaScriptSnippetSummary>(
                "SELECT KeyHash FROM JavaScriptSnippetResult GROUP BY KeyHash ORDER BY MIN(rowid)",
                transaction: transaction).AsList();
        }
    }
}
