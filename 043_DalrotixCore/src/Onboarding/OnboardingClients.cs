/*
 * Defines the onboarding data shapes and the static catalogue of steps. OnboardingState mirrors a
 * stored progress row, and OnboardingStep describes one step shown to the user.
 * OnboardingStepsClient reads the steps from an embedded JSON resource once, when the class is
 * first used, and filters them by view.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Onboarding
{
    internal class OnboardingState
    {
        public long Id { get; set; }
        public string View { get; set; }
        public int LastStepIndex { get; set; }
        public bool Completed { get; set; }
    }

    internal class OnboardingStep
    {
        public string View { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string AttachTo { get; set; }
        public string Position { get; set; }
        public string ResetElementScroll { get; set; }
        public string Parent { get; set; }
        public string Focus { get; set; }
        public int YOffset { get; set; }
        public int XOffset { get; set; }
    }

    internal class OnboardingStepsClient
    {
        /// <summary>
        /// Static initialisers run in textual order, so this JSON text is loaded before
        /// OnboardingSteps deserialises it.
        /// </summary>
        public static string Json { get; } = Dalrotix.Common.Extensions.EmbeddedResourceExtensions.EmbeddedResourceToString("Dalrotix.Core.Onboarding.steps.json", null);

        /// <summary>
        /// List of all onboarding steps
        /// </summary>
        public static List<OnboardingStep> OnboardingSteps { get; set; } = JsonConvert.DeserializeObject<List<OnboardingStep>>(Json);

        /// <summary>
        /// Keeps the order the steps have in the JSON and matches view names by exact,
        /// case-sensitive equality; returns an empty list when none match.
        /// </summary>
        public static List<OnboardingStep> FetchViewSteps(string viewName, int latestIndex)
        {
            return OnboardingSteps.Where(o => o.View == viewName).ToList();
        }
    }
}
