/*
 * Holds a SQL string with its parameter dictionary; Sql stays settable after construction, while
 * the Parameters reference cannot be replaced.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Reports
{
    public class PredicateBuilderResult
    {
        public Dictionary<string, object> Parameters { get; }

        public string Sql { get; set; }

        public PredicateBuilderResult(Dictionary<string, object> parameters, string sql)
        {
            Sql = sql;
            Parameters = parameters;
        }
    }
}
