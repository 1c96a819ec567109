/*
 * Reads snippet results joined to their page URL, capped at a given row count, in the order the
 * results were stored.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.JavaScriptSnippets.Queries
{
    /// <summary>
    /// The first <c>limit</c> snippet results joined to their URL.
    /// </summary>
    public class JavaScriptSnippetUrlDataQuery : IDatabaseQuery<List<JavaScriptSnippetUrlData>>
    {
        private readonly int _limit;

        public JavaScriptSnippetUrlDataQuery(int limit)
        {
            _limit = limit;
        }

        public List<JavaScriptSnippetUrlData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The inner join drops results whose UrlHash has no UrlResource row, and LIMIT caps
            // the rows at the constructor's limit.
            return connection.Query<JavaScriptSnippetUrlData>(
                @"SELECT js.KeyHash, u.Url, js.Value, js.SerializedValues, js.Error
                  FROM JavaScriptSnippetResult js
                  INNER JOIN UrlResource u ON u.UrlHash = js.UrlHash
                  ORDER BY js.rowid
                  LIMIT @Limit",
                new { Limit = _limit },
                transaction).AsList();
        }
    }

    public sealed class JavaScriptSnippetUrlData
    {
        public int KeyHash { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Value comes back as a string, even though the result model holds it as an object.
        /// </summary>
        public string? Value { get; set; }
        public string? SerializedValues { get; set; }
        public string? Error { get; set; }
    }
}
