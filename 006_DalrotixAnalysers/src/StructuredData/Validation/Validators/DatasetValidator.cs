/*
 * Validates Dataset as a Google feature with a long table of required and recommended properties.
 * A callback enforces a length range on description. Distribution entries get rules matching
 * DataDownload; they are exposed through NestedRules under the distribution key and also applied
 * by a callback to inline objects.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

/// <summary>
/// Dataset validator, reported as a Google feature. Its distribution entries are checked
/// as DataDownload.
/// </summary>
public sealed class DatasetValidator : GoogleStructuredDataValidator
{
    public DatasetValidator() : base(TypeRules, "Dataset", isGoogleFeature: true) { }

    private static readonly ValidatorProperty[] DistributionRules =
    [
        Required("contentUrl"),
        Recommended("encodingFormat")
    ];

    /// <summary>
    /// Static fields initialise in textual order, so DistributionRules must stay above this
    /// dictionary or its entry would be null.
    /// </summary>
    private static readonly Dictionary<string, ValidatorProperty[]> Nested = new()
    {
        ["distribution"] = DistributionRules
    };

    internal override IReadOnlyDictionary<string, ValidatorProperty[]>? NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("description", validate: ValidateDescriptionLength),
        Required("name"),
        Recommended("alternateName"),
        Recommended("creator", "Person|Organization"),
        Recommended("citation"),
        Recommended("isPartOf|hasPart"),
        Recommended("identifier"),
        Recommended("isAccessibleForFree"),
        Recommended("keywords"),
        Recommended("license"),
        Recommended("measurementTechnique"),
        Recommended("sameAs"),
        Recommended("spatialCoverage", "Text|SpatialCoverage"),
        Recommended("temporalCoverage"),
        Recommended("variableMeasured"),
        Recommended("version"),
        Recommended("url"),
        Recommended("funder"),
        Recommended("includedInDataCatalog"),
        Recommended("distribution", "DataDownload", validate: ValidateDistribution)
    ];
    
    private static void ValidateDescriptionLength(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty? property)
    {
        // Only a string with no error yet is measured. A description that is an object, a
        // non-string value or already flagged is left alone.
        if (property is not { Value: string value, Error: null }) return;

        var contentLength = value.Length;
        // Bounds are inclusive: 49 characters is flagged, 50 and 5000 pass, and 5001 is flagged.
        // Length counts UTF-16 code units.
        if (contentLength < 50 || contentLength > 5000)
        {
            property.Error = ErrorType.DatasetDescriptionLength;
        }
    }

    private static void ValidateDistribution(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // A plain URL string given as distribution gets no nested rules.
        if (property.Object is null) return;

        validator.AddMissingNestedRules(property.Object, DistributionRules);
    }
}
