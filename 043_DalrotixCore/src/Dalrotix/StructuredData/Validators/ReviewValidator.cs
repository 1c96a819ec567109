/*
 * Checks Review objects for the Review Snippet type. The constructor registers fixed rules for
 * author, reviewRating and datePublished, and ValidateObject adds the checks that depend on where
 * the review sits. A review with no parent must carry itemReviewed and name, and its itemReviewed
 * object must list at least one type found in _itemReviewedTypes. A nested review needs a name
 * only when neither it nor its parent has one.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class ReviewValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// These three rules are the same for every review; the name and itemReviewed checks need
        /// the parent object, so they are made in ValidateObject instead.
        /// </summary>
        public ReviewValidator() : base("Review", "Review Snippet", true)
        {
            // https://developers.google.com/search/docs/data-types/review-snippet

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "author",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "reviewRating",
                Constraint = ValidationConstraint.Required,
                Thing = "Rating|AggregatedRating"
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "datePublished",
                Constraint = ValidationConstraint.Recommended
            });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // A null parent means the review stands alone, so it must say what it reviews and
            // carry its own name.
            if (parentObject == null)
            {
                // Property names are matched ignoring case, so ItemReviewed also counts as
                // present.
                var itemReviewedProperty = @object.Properties.FirstOrDefault(p => p.Name.Equals("itemReviewed", StringComparison.InvariantCultureIgnoreCase));
                if (itemReviewedProperty == null)
                {
                    this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "itemReviewed");
                }
                else
                {
                    this.ValidateItemReviewed(@object, itemReviewedProperty);
                }

                // All is true on an empty property list, so a review with no properties at all is
                // reported as missing name.
                if (@object.Properties.All(p => !p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase)))
                {
                    this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "name");
                }
            }
            else
            {
                // Both flags are true when the name is absent. For example, a review nested in a
                // Product that has a name passes, and the error is added only if neither object
                // has a name.
                var anotherNameProperty = @object.Properties.All(p => !p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));
                var itemReviewedAnotherNameProperty = parentObject.Properties.All(p => !p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));

                if (anotherNameProperty && itemReviewedAnotherNameProperty)
                {
                    this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "name");
                }
            }
        }
        /// <summary>
        /// Type names accepted for itemReviewed; Contains uses default string equality, so matching
        /// is exact and case-sensitive.
        /// </summary>
        private static string[] _itemReviewedTypes = new string[]
            {
                "Book",
                "Course",
                "CreativeWorkSeason",
                "CreativeWorkSeries",
                "Episode",
                "Event",
                "Game",
                "HowTo",
                "LocalBusiness",
                "MediaObject",
                "Movie",
                "MusicPlaylist",
                "MusicRecording",
                "Organization",
                "Product",
                "Recipe",
                "SoftwareApplication"
            };
        /// <summary>
        /// Marks itemReviewed with InvalidReviewType unless one of its object's types or subtypes
        /// is in the list. A value with no object, or with no type list, is left without an error.
        /// For example, types {Thing, Product} pass and {Person} fails.
        /// </summary>
        private void ValidateItemReviewed(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object?.TypeSubTypes == null)
            {
                return;
            }

            var anyProp = property.Object.TypeSubTypes.Any(entityTypeSubType => _itemReviewedTypes.Contains(entityTypeSubType));
            if (!anyProp)
            {
                property.Error = ErrorType.InvalidReviewType;
            }
        }
    }
}
