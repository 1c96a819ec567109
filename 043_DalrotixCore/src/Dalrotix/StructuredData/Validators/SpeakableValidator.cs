/*
 * Validates SpeakableSpecification entities by their selector: exactly one kind, cssSelector or
 * xPath, must be given. The constructor registers no property rules, so every check runs in
 * ValidateObject. It adds both names as required when neither exists and marks every occurrence of
 * both when both exist. Otherwise it flags blank values of whichever kind is present.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class SpeakableValidator : GoogleStructuredDataValidator
    {
        public SpeakableValidator() : base("SpeakableSpecification", "Speakable", true)
        {
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Only the first match of each name is kept here, as a presence flag; later branches
            // query again to reach every duplicate.
            var cssSelectorProperties = @object.Properties.FirstOrDefault(p => p.Name.Equals("cssSelector", StringComparison.InvariantCultureIgnoreCase));
            var xPathProperties = @object.Properties.FirstOrDefault(p => p.Name.Equals("xPath", StringComparison.InvariantCultureIgnoreCase));
            if (cssSelectorProperties == null && xPathProperties == null)
            {
                // Both are added because either one would satisfy the rule.
                this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "cssSelector");
                this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "xPath");

                return;
            }

            // Mixing the two kinds is an error on all of them: one cssSelector and two xPath
            // properties yield three errors, and the blank-value checks below are skipped.
            if (cssSelectorProperties != null && xPathProperties != null)
            {
                var cssSelectorProperty = @object.Properties.Where(p => p.Name.Equals("cssSelector", StringComparison.InvariantCultureIgnoreCase));
                foreach (var prop in cssSelectorProperty)
                {
                    prop.Error = ErrorType.CssSelectorAndXpathFound;
                }

                var xPathProperty = @object.Properties.Where(p => p.Name.Equals("xPath", StringComparison.InvariantCultureIgnoreCase));
                foreach (var prop in xPathProperty)
                {
                    prop.Error = ErrorType.CssSelectorAndXpathFound;
                }

                return;
            }

            if (cssSelectorProperties != null)
            {
                var cssSelectorProperty = @object.Properties.Where(p => p.Name.Equals("cssSelector", StringComparison.InvariantCultureIgnoreCase));
                foreach (var prop in cssSelectorProperty)
                {
                    // Null, empty and whitespace-only values count as missing; a non-blank value
                    // keeps whatever error it already had.
                    if (string.IsNullOrWhiteSpace(prop.Value?.ToString()))
                    {
                        prop.Error = ErrorType.FieldMissingValue;
                    }
                }
            }
            else if (xPathProperties != null)
            {
                var xPathProperty = @object.Properties.Where(p => p.Name.Equals("xPath", StringComparison.InvariantCultureIgnoreCase));
                foreach (var prop in xPathProperty)
                {
                    if (string.IsNullOrWhiteSpace(prop.Value?.ToString()))
                    {
                        prop.Error = ErrorType.FieldMissingValue;
                    }
                }
            }
        }
    }
}
