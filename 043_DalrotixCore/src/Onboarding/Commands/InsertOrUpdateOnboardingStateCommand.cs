/*
 * Stores the onboarding progress of one view. It looks up an existing OnboardingState row by view
 * name. If one exists, its last step index and completed flag are overwritten; otherwise a new row
 * is inserted. The lookup and the write both use the caller's connection and transaction, so they
 * commit or roll back together. FetchViewOnboardingStepsQuery and NeedsOnboardingQuery read these
 * rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Onboarding.Commands
{
    public class InsertOrUpdateOnboardingStateCommand : IDatabaseCommand
    {
        private readonly string _viewName;
        private readonly int _stepIndex;
        private readonly bool _completed;

        public bool HasErrors { get; }
        public List<string> Errors { get; }

        public InsertOrUpdateOnboardingStateCommand(string viewName, int stepIndex, bool completed)
        {
            _viewName = viewName;
            _stepIndex = stepIndex;
            _completed = completed;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // FirstOrDefault yields 0 when no row matches, so an id of 0 means insert; if several
            // rows share the view name, only the first one returned is updated.
            long id = connection.Query<long>($"SELECT Id FROM OnboardingState WHERE View = @View", new { View = _viewName }, transaction).FirstOrDefault();

            if (id > 0)
            {
                connection.Execute($"UPDATE OnboardingState SET LastStepIndex = @StepIndex, Completed = @Completed WHERE Id = @Id", new { Id = id, StepIndex = _stepIndex, Completed = _completed }, transaction);
            }
            else
            {
                connection.Execute("INSERT INTO OnboardingState (View, LastStepIndex, Completed) VALUES (@View, @StepIndex, @Completed)", new
                {
                    View = _viewName,
                    StepIndex = _stepIndex,
                    Completed = _completed
                }, transaction);
            }
        }

        public void Validate()
        {
            // no validation
        }
    }
}
