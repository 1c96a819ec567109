/*
 * Sets the recommended properties of a Claim and checks its author object, which must carry both
 * name and sameAs. appearance and firstAppearance are tied to the CreativeWork|Url thing.
 */
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class ClaimValidator : GoogleStructuredDataValidator
    {
        public ClaimValidator()
            : base("Claim")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "appearance", Constraint = ValidationConstraint.Recommended, Thing = "CreativeWork|Url" });
            AddValidatorProperty(new ValidatorProperty { Name = "author", Constraint = ValidationConstraint.Recommended, Thing = "Organization|Person", Validate = ValidateAuthor });
            AddValidatorProperty(new ValidatorProperty { Name = "firstAppearance", Constraint = ValidationConstraint.Recommended, Thing = "CreativeWork|Url" });
            AddValidatorProperty(new ValidatorProperty { Name = "datePublished", Constraint = ValidationConstraint.Recommended });
        }

        private void ValidateAuthor(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object == null)
            {
                return;
            }

            // If either name or sameAs is missing, both are passed as required, including the one
            // already present. For example, an author with a name but no sameAs gets both name and
            // sameAs added. A plain-value author was already skipped above.
            if (!property.Object.Properties.Any(p => p.Name.Equals("name", System.StringComparison.InvariantCultureIgnoreCase)) || !property.Object.Properties.Any(p => p.Name.Equals("sameAs", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "name");
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "sameAs");
            }
        }
    }
}
