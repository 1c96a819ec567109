/*
 * Decides whether a view still needs onboarding. With no OnboardingState row it returns true;
 * otherwise it returns true only if at least one row for the view is not completed.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Onboarding.Queries
{
    internal class NeedsOnboardingQuery : IDatabaseQuery<bool>
    {
        private readonly string _viewName;

        public NeedsOnboardingQuery(string viewName)
        {
            _viewName = viewName;
        }

        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (connection.ExecuteScalar<int>($"SELECT COUNT(0) FROM OnboardingState WHERE View = @View", new { View = _viewName }, transaction) == 0)
            {
                return true;
            }

            // A NULL Completed counts as not completed; with a single row where Completed is 1 the
            // count is 0, so the result is false.
            return connection.ExecuteScalar<int>($"SELECT COUNT(0) FROM OnboardingState WHERE View = @View AND (Completed IS NULL OR Completed = 0)", new { View = _viewName }, transaction) > 0;
        }
    }
}
