/*
 * Returns true only when the ProjectTag count for the given Name is zero; the links in ProjectTags
 * are not checked. Example: a name already held by one tag counts 1, so the result is false.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries
{
    public sealed class IsProjectTagNameUniqueQuery : IDatabaseQuery<bool>
    {
        private readonly string _name;

        public IsProjectTagNameUniqueQuery(string name)
        {
            _name = name;
        }

        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @"SELECT COUNT(0) FROM ProjectTag WHERE Name = @Name;";

            return connection.ExecuteScalar<int>(query, new { Name = _name }, transaction) == 0;
        }
    }
}
