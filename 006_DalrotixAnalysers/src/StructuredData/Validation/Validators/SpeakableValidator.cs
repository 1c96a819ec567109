/*
 * Validates a SpeakableSpecification so that exactly one of cssSelector or xPath is given, and
 * with a non-empty value. ValidateObject looks both up ignoring case and then takes one of four
 * branches.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SpeakableValidator : GoogleStructuredDataValidator
{
    public SpeakableValidator()
        : base(TypeRules, "SpeakableSpecification", "Speakable", isGoogleFeature: true)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("cssSelector|xPath|xpath")
    ];

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        // Lookups ignore case, so a property written xpath is found as xPath.
        var cssSelector = @object.FindProperty("cssSelector", StringComparison.OrdinalIgnoreCase);
        var xPath = @object.FindProperty("xPath", StringComparison.OrdinalIgnoreCase);

        // With neither property present, both are added as required, so the report offers the two
        // alternatives.
        if (cssSelector == null && xPath == null)
        {
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "cssSelector");
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "xPath");
        }
        else if (cssSelector != null && xPath != null)
        {
            // With both present, every property named cssSelector or xPath in any casing, repeats
            // included, is flagged CssSelectorAndXpathFound.
            foreach (var prop in @object.Properties.Where(p => p.Name.Equals("cssSelector", StringComparison.OrdinalIgnoreCase)))
            {
                prop.Error = ErrorType.CssSelectorAndXpathFound;
            }

            foreach (var prop in @object.Properties.Where(p => p.Name.Equals("xPath", StringComparison.OrdinalIgnoreCase)))
            {
                prop.Error = ErrorType.CssSelectorAndXpathFound;
            }
        }
        else if (cssSelector != null)
        {
            // With only one present, each property of that name whose value is null or has empty
            // text, such as an empty string, is flagged FieldMissingValue.
            foreach (var prop in @object.Properties.Where(p => p.Name.Equals("cssSelector", StringComparison.OrdinalIgnoreCase)))
            {
                if (string.IsNullOrEmpty(prop.Value?.ToString()))
                {
                    prop.Error = ErrorType.FieldMissingValue;
                }
            }
        }
        else if (xPath != null)
        {
            foreach (var prop in @object.Properties.Where(p => p.Name.Equals("xPath", StringComparison.OrdinalIgnoreCase)))
            {
                if (string.IsNullOrEmpty(prop.Value?.ToString()))
                {
                    prop.Error = ErrorType.FieldMissingValue;
                }
            }
        }
    }
}
