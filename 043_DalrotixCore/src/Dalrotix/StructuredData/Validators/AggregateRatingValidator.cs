/*
 * Builds on the RatingValidator rules for AggregateRating and adds one required entry, whose
 * pipe-joined name is passed unchanged to the base class.
 */
using Dalrotix.StructuredData;
using Dalrotix.Core.StructuredData;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData.Validators
{
    internal class AggregateRatingValidator : RatingValidator
    {
        public AggregateRatingValidator()
            : base("AggregateRating")
        {
            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "ratingCount|reviewCount", 
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
