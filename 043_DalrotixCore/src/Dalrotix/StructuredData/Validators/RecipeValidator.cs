/*
 * Defines the Recipe rule set: the constructor registers name and image as required and a long
 * list of recommended properties. Some of these are tied to an expected type (AggregateRating,
 * Person or Organization, VideoObject), and nutrition is tied to a custom check. NutritionValidate
 * looks inside the nutrition object: without calories it records calories as recommended there and
 * stops, and with calories it makes recipeYield required on the recipe itself. ValidateObject adds
 * one step on top of the registered rules: when an image property exists, under any casing, it
 * hands the whole recipe to HasMultipleHighResolutionImages.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class RecipeValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// The true argument goes to the base constructor together with the Recipe type name; what
        /// it switches is decided there.
        /// </summary>
        public RecipeValidator() : base("Recipe", true)
        {
            // https://developers.google.com/search/docs/data-types/recipe

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "name",
                                              Constraint = ValidationConstraint.Required
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "image",
                                              Constraint = ValidationConstraint.Required
                                          });

            // Thing names the type the nested value is expected to have.
            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "aggregateRating",
                                              Constraint = ValidationConstraint.Recommended,
                                              Thing = "AggregateRating"
                                          });

            // The pipe separates alternatives: an author may be either a Person or an
            // Organization.
            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "author",
                                              Constraint = ValidationConstraint.Recommended,
                                              Thing = "Person|Organization"
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "cookTime",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "datePublished",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "description",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "keywords",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            // This registration attaches NutritionValidate to nutrition, so the nested nutrition
            // object is inspected and not just checked for presence.
            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "nutrition",
                                              Constraint = ValidationConstraint.Recommended,
                                              Validate = this.NutritionValidate
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "nutrition",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "prepTime",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "recipeCategory",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "recipeCuisine",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "recipeIngredient",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "recipeInstructions",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            // Listed here only as recommended, but NutritionValidate raises recipeYield to
            // required when calories are given.
            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "recipeYield",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "totalTime",
                                              Constraint = ValidationConstraint.Recommended
                                          });

            this.AddValidatorProperty(new ValidatorProperty
                                          {
                                              Name = "video",
                                              Constraint = ValidationConstraint.Recommended,
                                              Thing = "VideoObject"
                                          });
        }

        private void NutritionValidate(StructuredDataObject @object, StructuredDataProperty property)
        {
            //This can be the case when it is Property or null
            if (property.Object == null)
            {
                // A nutrition given as a plain value or left null has no nested object to inspect,
                // so the property itself is marked FieldMissingValue and nothing else is checked.
                property.Error = ErrorType.FieldMissingValue;
                return;
            }

            // calories is matched ignoring case, so CALORIES would satisfy it; only the first
            // match is used.
            var caloriesProperty = property.Object.Properties.FirstOrDefault(p => p.Name.Equals("calories", StringComparison.InvariantCultureIgnoreCase));
            if (caloriesProperty == null)
            {
                // Missing calories is only recommended and is recorded on the nutrition object;
                // the early return means recipeYield is not demanded in that case.
                this.AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Recommended, "calories");

                return;
            }

            // Reached only when calories is present; the yield is looked up on the recipe, not on
            // the nutrition object.
            var recipeYieldProperty = @object.Properties.FirstOrDefault(p => p.Name.Equals("recipeYield", StringComparison.InvariantCultureIgnoreCase));
            if (recipeYieldProperty == null)
            {
                // Example: nutrition {calories: 240} on a recipe with no recipeYield adds
                // recipeYield to the recipe as required, even though the constructor lists it only
                // as recommended.
                this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "recipeYield");
            }
        }

        /// <summary>
        /// Runs alongside the registered property rules; parentObject, isAmp and property are not
        /// used here.
        /// </summary>
        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Any returns a bool, so imageProperty is a presence flag rather than the property
            // itself; image is matched ignoring case.
            var imageProperty = @object.Properties.Any(p => p.Name.Equals("image", StringComparison.InvariantCultureIgnoreCase));
            if (imageProperty)
            {
                // The helper receives the whole recipe, not the image property, and its outcome is
                // not read here.
                this.HasMultipleHighResolutionImages(@object);
            }
        }
    }
}
