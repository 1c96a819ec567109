/*
 * Defines the HowToStep rules: four recommended properties in the constructor, plus an
 * object-level check that a step holds either its own text or a nested list of items. The video
 * rule carries a callback that can clear an error when the value is non-blank.
 */
using System;
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class HowToStepValidator : GoogleStructuredDataValidator
    {
        public HowToStepValidator() : base("HowToStep")
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "image",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "name",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "url",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "video",
                Constraint = ValidationConstraint.Recommended,
                Validate = ValidateVideo,
            });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            var text = @object.Properties.FirstOrDefault(p => p.Name.Equals("text", StringComparison.InvariantCultureIgnoreCase));
            var itemList = @object.Properties.FirstOrDefault(p => p.Name.Equals("itemListElement", StringComparison.InvariantCultureIgnoreCase));


            // Both names are added as required only when both are absent, so a step with either
            // text or itemListElement passes this check.
            if (text == null && itemList == null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "text");
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "itemListElement");
            }
        }

        /// <summary>
        /// Clears any error already on the video property when its value has non-whitespace text,
        /// so a plain video string is accepted; null or blank values keep whatever error they had.
        /// </summary>
        private void ValidateVideo(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Value is null) return;

            if(!string.IsNullOrWhiteSpace(property.Value.ToString()))
            {
                property.Error = null;
            }
        }
    }
}
