
/*
 * Validates AggregateOffer objects with a fixed rule table: lowPrice and priceCurrency are
 * required, highPrice and offerCount recommended. The table is static, so every instance hands the
 * same array to the base class.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class AggregateOfferValidator : GoogleStructuredDataValidator
{
    public AggregateOfferValidator() : base(TypeRules, "AggregateOffer") { }

    private static readonly ValidatorProperty[] TypeRules =
        [
            new ValidatorProperty { Name = "lowPrice", Constraint = ValidationConstraint.Required },
            new ValidatorProperty { Name = "priceCurrency", Constraint = ValidationConstraint.Required },
            new ValidatorProperty { Name = "highPrice", Constraint = ValidationConstraint.Recommended },
            new ValidatorProperty { Name = "offerCount", Constraint = ValidationConstraint.Recommended }
        ];
}
