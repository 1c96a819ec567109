/*
 * Validates WebPageElement entities only when they sit inside a parent that has a hasPart
 * property, and in that case makes isAccessibleForFree and cssSelector required. Elements with no
 * parent, or under a parent without hasPart, receive no rules.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class WebPageElementValidator : GoogleStructuredDataValidator
    {
        public WebPageElementValidator() : base("WebPageElement")
        {
            // https://developers.google.com/search/docs/data-types/paywalled-content
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            if (parentObject == null)
            {
                return;
            }

            //Check if this is nested inside a "hasPart"
            if (!parentObject.Properties.Any(p => p.Name.Equals("hasPart", StringComparison.OrdinalIgnoreCase)))
            {
                // The check only sees that the parent has some hasPart property, matched ignoring
                // case; it does not confirm that this element is its value.
                return;
            }

            //Validate "isAccessibleForFree" property.  Required.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "isAccessibleForFree",
                Constraint = ValidationConstraint.Required
            });

            //Validate "cssSelector" property.  Required.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "cssSelector",
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
