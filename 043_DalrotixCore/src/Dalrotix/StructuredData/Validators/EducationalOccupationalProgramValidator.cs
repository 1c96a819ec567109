/*
 * Validates job-training program data. The constructor registers the fixed required and
 * recommended properties, and ValidateObject adds the ones whose need depends on other fields.
 * Application dates and enrollment limits can come from the program itself or from its offers, and
 * a contact point can come from the program or from its provider. Missing fields are added to the
 * program object through AddRecommendedOrRequiredProperty, and a contact point of the wrong type
 * is flagged on its contactType property.
 */
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class EducationalOccupationalProgramValidator : GoogleStructuredDataValidator
    {
        public EducationalOccupationalProgramValidator()
            : base("EducationalOccupationalProgram", "Job Training", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "identifier", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "offers", Constraint = ValidationConstraint.Required, Thing = "JobTrainingOffer" });
            // provider is tied to the EducationOrganization thing, and offers above use the
            // JobTrainingOffer thing.
            AddValidatorProperty(new ValidatorProperty { Name = "provider", Constraint = ValidationConstraint.Required, Thing = "EducationOrganization" });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "timeToComplete", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "dayOfWeek", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "endDate", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "educationalProgramMode", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "financialAidEligible", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "numberOfCredits", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "occupationalCredentialAwarded", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "programPrerequisites", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "startDate", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "termDuration", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "termsPerYear", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "timeOfDay", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "typicalCreditsPerTerm", Constraint = ValidationConstraint.Recommended });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Each direct field is looked up by case-insensitive name. Presence alone counts, and
            // the value is not inspected.
            var applicationDeadlineExists = @object.Properties.Any(p => p.Name.Equals("applicationDeadline", System.StringComparison.InvariantCultureIgnoreCase));
            var applicationStartDateExists = @object.Properties.Any(p => p.Name.Equals("applicationStartDate", System.StringComparison.InvariantCultureIgnoreCase));
            var maximumEnrollmentExists = @object.Properties.Any(p => p.Name.Equals("maximumEnrollment", System.StringComparison.InvariantCultureIgnoreCase));
            // These counters only record whether any offer carries the field, since their values
            // are only ever compared with zero.
            int offersEndsCount = 0;
            int offersStartsCount = 0;
            int inventryLevelCount = 0;

            // Every offers property is scanned, not just the first, and offers that hold only a
            // plain value are skipped. For example, one offer with availabilityEnds is enough to
            // satisfy the deadline rule below.
            foreach (var offers in @object.Properties.Where(p =>p.Name.Equals("offers", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                if (offers.Object != null)
                {
                    if (offers.Object.Properties.Any(p => p.Name.Equals("availabilityEnds",
                        System.StringComparison.InvariantCultureIgnoreCase)))
                    {
                        offersEndsCount++;
                    }
                    if (offers.Object.Properties.Any(p => p.Name.Equals("availabilityStarts",
                        System.StringComparison.InvariantCultureIgnoreCase)))
                    {
                        offersStartsCount++;
                    }
                    if (offers.Object.Properties.Any(p => p.Name.Equals("inventoryLevel",
                        System.StringComparison.InvariantCultureIgnoreCase)))
                    {
                        inventryLevelCount++;
                    }
                }
            }

            // applicationDeadline is required unless the program has it or some offer has
            // availabilityEnds. The start date and enrollment limit follow the same pattern but
            // are only recommended, with availabilityStarts and inventoryLevel as their offer-side
            // substitutes.
            if (!applicationDeadlineExists && offersEndsCount == 0)
            { 
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "applicationDeadline");
            }
            if (!applicationStartDateExists && offersStartsCount == 0)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "applicationStartDate");
            }

            if (!maximumEnrollmentExists && inventryLevelCount == 0)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "maximumEnrollment");
            }


            // The program's own contactPoint wins, and the provider's is consulted only when the
            // program has none. So a program contactPoint that lacks contactType does not fall
            // back to the provider's.
            var prop = @object.Properties.FirstOrDefault(p => p.Name.Equals("contactPoint", System.StringComparison.InvariantCultureIgnoreCase));
            if (prop == null)
            {
                var provider = @object.Properties.FirstOrDefault(p => p.Name.Equals("provider", System.StringComparison.InvariantCultureIgnoreCase));
                if (provider != null && provider.Object != null)
                {
                    prop = provider.Object.Properties.FirstOrDefault(p => p.Name.Equals("contactPoint", System.StringComparison.InvariantCultureIgnoreCase));
                }
            }
            if (prop != null && prop.Object != null)
            { 
                var contactType = prop.Object.Properties.FirstOrDefault(p => p.Name.Equals("contactType", System.StringComparison.InvariantCultureIgnoreCase));
                // A contactType with a value ends the method either way. "admissions" passes
                // because the comparison ignores case, while "Sales" marks contactType with
                // ContactPointMustBeAdmissions.
                if ( contactType != null && contactType.Value != null)
                {
                    if (!contactType.Value.ToString().Equals("Admissions", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        contactType.Error = ErrorType.ContactPointMustBeAdmissions;
                    }
                    return;
                }
            }

            // Reached when no contact point was found, when it holds only a plain value, or when
            // it has no contactType value. All three cases report contactPoint as required.
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "contactPoint");
        }
    }
}
