/*
 * Validates fact-check ClaimReview data: the constructor registers required and recommended
 * properties, and two callbacks examine the nested rating and author objects. Each callback
 * returns early when the property holds a plain value instead of an object. Otherwise it adds
 * missing entries to that nested object rather than to the review itself.
 */
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class ClaimReviewValidator : GoogleStructuredDataValidator
    {
        public ClaimReviewValidator() 
            : base("ClaimReview", "Fact Check", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "claimReviewed", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "reviewRating", Constraint = ValidationConstraint.Required, Thing = "Rating", Validate = ValidateRating });
            AddValidatorProperty(new ValidatorProperty { Name = "author", Constraint = ValidationConstraint.Recommended, Thing = "Organization", Validate = ValidateOrganization });
            AddValidatorProperty(new ValidatorProperty { Name = "datePublished", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "itemReviewed", Constraint = ValidationConstraint.Recommended, Thing = "Claim|CreativeWork"});
        }

        private void ValidateRating(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object == null)
            {
                return;
            }

            // A rating without alternateName gets it added as required on the rating object,
            // whatever other rating fields such as ratingValue are present. A rating that already
            // has alternateName gets no further check here.
            if (!property.Object.Properties.Any(p => p.Name.Equals("alternateName", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "alternateName");
            }
        }

        private void ValidateOrganization(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object == null)
            {
                return;
            }

            // Either name or url is enough. Only when both are absent are both reported as
            // required, so an author with just a url, for example, passes.
            if (!property.Object.Properties.Any(p => p.Name.Equals("name", System.StringComparison.InvariantCultureIgnoreCase)) && !property.Object.Properties.Any(p => p.Name.Equals("url", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "name");
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "url");
            }
        }
    }
}
