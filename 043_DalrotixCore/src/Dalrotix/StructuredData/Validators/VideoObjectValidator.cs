/*
 * Checks VideoObject items for the Video type. Each ValidateObject call first drops the rules.
 * Unless the object is only an @id reference, it then registers four required fields (description,
 * name, uploadDate, thumbnailUrl) and seven recommended ones, three of which also carry a Thing
 * type name. The contentUrl rule has a callback that clears that property's error, and
 * ValidateProperty flags interactionCount as deprecated.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class VideoObjectValidator : GoogleStructuredDataValidator
    {
        public VideoObjectValidator() : base("VideoObject", "Video", true)
        {
            // https://developers.google.com/search/docs/data-types/video
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Rules from an earlier call are dropped, so each video gets one set.
            ClearRules();

            // An object whose only property is @id refers to a video defined elsewhere, so
            // returning here, with no rules set, avoids reporting missing fields on it.
            if (@object.Properties.Count == 1)
            {
                // Reached only when there is exactly one property; an object with @id plus any
                // other field, such as @id and name, gets the full rule set.
                if (@object.Properties.Any(p => p.Name.Equals("@id", StringComparison.InvariantCultureIgnoreCase)))
                {
                    return;
                }
            }


            // The rules are re-added on every call after ClearRules, so the list never grows
            // across objects. The four from here to thumbnailUrl are required; every later one is
            // only recommended.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "description",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "name",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "uploadDate",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "thumbnailUrl",
                Constraint = ValidationConstraint.Required
            });

            // ValidateContentUrl is attached as this rule's Validate callback.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "contentUrl",
                Constraint = ValidationConstraint.Recommended,
                Validate = ValidateContentUrl
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "embedUrl",
                Constraint = ValidationConstraint.Recommended
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "expires",
                Constraint = ValidationConstraint.Recommended
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "duration",
                Constraint = ValidationConstraint.Recommended
            });

            // Thing is set on three rules only: Clip for hasPart, InteractionCounter for
            // interactionStatistic and BroadcastEvent for publication.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "hasPart",
                Constraint = ValidationConstraint.Recommended,
                Thing = "Clip"
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "interactionStatistic",
                Constraint = ValidationConstraint.Recommended,
                Thing = "InteractionCounter"
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "publication",
                Constraint = ValidationConstraint.Recommended,
                Thing = "BroadcastEvent"
            });    
        }

        /// <summary>
        /// Sets the property's Error to null, so any error already recorded on contentUrl is
        /// removed. It reads nothing from the object or the property.
        /// </summary>
        private void ValidateContentUrl(StructuredDataObject @object, StructuredDataProperty structuredDataProperty)
        {
            structuredDataProperty.Error = null;
        }

        protected override void ValidateProperty(StructuredDataObject @object, StructuredDataObject parentObject, StructuredDataProperty property)
        {
            if (property.Name == "interactionCount")
            {
                property.Error = ErrorType.DeprecatedProperty;
            }
        }
    }
}
