/*
 * Passes five recommended opening-hours properties to the base as rules. ValidateObject also flags
 * dayOfWeek values that are not a weekday name or PublicHolidays with NotDayOfWeek. It does this
 * only when the parent object is a Google feature labelled "Local Business".
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class OpeningHoursSpecificationValidator : GoogleStructuredDataValidator
{
    public OpeningHoursSpecificationValidator() : base(TypeRules,
        "OpeningHoursSpecification", default, false)
    {
    }

    /// <summary>
    /// Array.IndexOf uses exact string equality, so after normalising the value must match this
    /// casing, for example "Monday".
    /// </summary>
    private static readonly string[] _daysOfWeek =
    [
        nameof(DayOfWeek.Monday),
        nameof(DayOfWeek.Tuesday),
        nameof(DayOfWeek.Wednesday),
        nameof(DayOfWeek.Thursday),
        nameof(DayOfWeek.Friday),
        nameof(DayOfWeek.Saturday),
        nameof(DayOfWeek.Sunday),
        "PublicHolidays"
    ];

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "closes",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "dayOfWeek",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "opens",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "validFrom",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "validThrough",
            Constraint = ValidationConstraint.Recommended
        }
    ];

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // Run validation for columns that are not format-specific if within local business type
        if (parentObject is null || !parentObject.IsGoogleFeature ||
            parentObject.GoogleSearchFeature != "Local Business")
        {
            return;
        }

        foreach (var prop in @object.Properties)
        {
            // Checks only plain, non-null values of each dayOfWeek property. Object values are
            // left alone.
            if (prop is not null && prop.Object is null && prop.Value is not null &&
                prop.Name.Equals("dayOfWeek", StringComparison.Ordinal))
            {
                var val = SchemaHelper.NormaliseSchemaType(prop.Value.ToString());

                // For example, a value that normalises to "Mon" is not in the list and is flagged.
                if (Array.IndexOf(_daysOfWeek, val) < 0)
                {
                    prop.Error = ErrorType.NotDayOfWeek;
                }
            }
        }
    }
}
