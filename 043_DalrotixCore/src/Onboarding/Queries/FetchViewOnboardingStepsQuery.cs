/*
 * Returns the catalogue steps for a view unless the stored OnboardingState marks that view
 * completed, in which case it returns null. A view with no stored row still gets all its steps.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Onboarding.Queries
{
    internal class FetchViewOnboardingStepsQuery : IDatabaseQuery<List<OnboardingStep>>
    {
        private readonly string _viewName;

        public FetchViewOnboardingStepsQuery(string viewName)
        {
            _viewName = viewName;
        }

        public List<OnboardingStep> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // LIMIT 1 keeps only one row even if several rows share the view name.
            var stepsState = connection.Query<OnboardingState>($"SELECT * FROM OnboardingState WHERE View = @View LIMIT 1", new { View = _viewName }, transaction).FirstOrDefault();

            // Callers must tell null, meaning completed, apart from an empty list, meaning the
            // catalogue has no steps for the view.
            if (stepsState != null && stepsState.Completed)
            {
                return null;
            }

            // Last step that was shown to the user
            int lastStepIndex = stepsState?.LastStepIndex ?? -1;

            return OnboardingStepsClient.FetchViewSteps(_viewName, lastStepIndex);
        }
    }
}
