/*
 * Registers validation rules for WorkBasedProgram: description, name, provider and url are
 * required, and the rest are recommended. The offers rule also attaches ValidateOffer. That
 * callback asks for application details only when neither the program nor any of its offers
 * already supplies an equivalent.
 */
using System;
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class WorkBasedProgramValidator : GoogleStructuredDataValidator
    {
        public WorkBasedProgramValidator()
            : base("WorkBasedProgram", "Job Training", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "description", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "provider", Constraint = ValidationConstraint.Required, Thing = "EducationOrganization" });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Required });

            AddRecommendedValidatorProperty("endDate");

            AddRecommendedValidatorProperty("occupationalCredentialAwarded");
            
            AddValidatorProperty(new ValidatorProperty { Name = "offers", Constraint = ValidationConstraint.Recommended, Thing = "JobTrainingOffer", Validate = ValidateOffer});
            
            AddRecommendedValidatorProperty("occupationalCategory");
            
            AddRecommendedValidatorProperty("programPrerequisites");
            
            AddValidatorProperty(new ValidatorProperty { Name = "salaryUponCompletion", Constraint = ValidationConstraint.Recommended, Thing = "WorkBasedProgramMonetaryAmountDistribution" });
            
            AddRecommendedValidatorProperty("startDate");
            
            AddRecommendedValidatorProperty("timeToComplete");
            
            AddValidatorProperty(new ValidatorProperty { Name = "trainingSalary", Constraint = ValidationConstraint.Recommended, Thing = "WorkBasedProgramMonetaryAmountDistribution" });
        }

        private void ValidateOffer(StructuredDataObject @object, StructuredDataProperty property)
        {
            // Names are matched ignoring case, so "ApplicationDeadline" counts as present.
            var hasApplicationDeadline = @object.Properties.Any(p => p.Name.Equals("applicationDeadline", StringComparison.InvariantCultureIgnoreCase));
            var hasApplicationStartDate = @object.Properties.Any(p => p.Name.Equals("applicationStartDate", StringComparison.InvariantCultureIgnoreCase));
            var hasMaximumEnrollment = @object.Properties.Any(p => p.Name.Equals("maximumEnrollment", StringComparison.InvariantCultureIgnoreCase));
           
            var offersWithAvailabilityEnds = 0;
            var offersWithAvailabilityStarts = 0;
            var offersWithInventoryLevel = 0;

            // Every property named offers is visited, so a program with several offers counts each
            // one. Offers with no nested Object are skipped.
            foreach (var offer in @object.Properties.Where(p => p.Name.Equals("offers", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (offer.Object != null)
                {
                    if (offer.Object.Properties.Any(p => p.Name.Equals("availabilityEnds", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        offersWithAvailabilityEnds++;
                    }

                    if (offer.Object.Properties.Any(p => p.Name.Equals("availabilityStarts", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        offersWithAvailabilityStarts++;
                    }

                    if (offer.Object.Properties.Any(p => p.Name.Equals("inventoryLevel", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        offersWithInventoryLevel++;
                    }
                }
            }
            
            // The counts are only tested against zero. If the program lacks applicationDeadline
            // but one of two offers has availabilityEnds, the count is 1 and nothing is added.
            if (!hasApplicationDeadline && offersWithAvailabilityEnds == 0)
            {
                // Each missing pair is reported with the Recommended constraint, never Required.
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "applicationDeadline");
            }
            
            if (!hasApplicationStartDate && offersWithAvailabilityStarts == 0)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "applicationStartDate");
            }
            
            // inventoryLevel on any offer stands in for a program-level maximumEnrollment.
            if (!hasMaximumEnrollment && offersWithInventoryLevel == 0)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "maximumEnrollment");
            }
        }
    }
}
