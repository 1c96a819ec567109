/*
 * Validates employer rating data by requiring all five of bestRating, itemReviewed, ratingCount,
 * ratingValue and worstRating, with nothing recommended. itemReviewed is tied to the Organization
 * thing, and the constructor passes its display name and flag to the base validator unchanged.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class EmployerAggregateRatingValidator : GoogleStructuredDataValidator
    {
        public EmployerAggregateRatingValidator() 
            : base("EmployerAggregateRating", "Employer Aggregate Rating", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "bestRating", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "itemReviewed", Constraint = ValidationConstraint.Required, Thing = "Organization" });
            AddValidatorProperty(new ValidatorProperty { Name = "ratingCount", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "ratingValue", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "worstRating", Constraint = ValidationConstraint.Required });
        }
    }
}
