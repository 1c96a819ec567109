/*
 * Database command that removes every OnboardingState row whose View matches the given name, so
 * NeedsOnboardingQuery reports that view as needing onboarding again.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Onboarding.Commands
{
    internal class DeleteOnboardingStateCommand : IDatabaseCommand
    {
        private readonly string _viewName;

        public DeleteOnboardingStateCommand(string viewName)
        {
            _viewName = viewName;
        }

        public bool HasErrors { get; }
        public List<string> Errors { get; }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Runs inside the caller's transaction with the view name bound as a parameter;
            // deleting zero rows is not treated as an error.
            connection.Execute($"DELETE FROM OnboardingState WHERE View = @View", new { View = _viewName }, transaction);
        }

        public void Validate()
        {
            // no validation
        }
    }
}
