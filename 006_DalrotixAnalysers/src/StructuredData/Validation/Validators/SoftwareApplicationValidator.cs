/*
 * Validates a Software App feature: name and offers are required, and offers needs a price unless
 * it is a lone @id reference. When applicationCategory is given, it must match one of a fixed list
 * of category names. ValidateObject adds a cross-field rule that review or aggregateRating must be
 * present. The constructor that takes a name lets the same rules serve under another type name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class SoftwareApplicationValidator : GoogleStructuredDataValidator
{
    public SoftwareApplicationValidator()
        : this("SoftwareApplication")
    {
    }

    public SoftwareApplicationValidator(string name)
        : base(TypeRules, name, "Software App", isGoogleFeature: true)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("name"),
        Required("offers", "SoftwareApplicationOffer", ValidateOffers),
        Recommended("applicationCategory", null, ValidateApplicationCategory),
        Recommended("operatingSystem")
    ];

    private static readonly ValidatorProperty[] OffersRules =
    [
        Required("price")
    ];

    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["offers"] = OffersRules
        };

    private static void ValidateOffers(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object == null ||
            property.Object is { Properties.Count: 1 } && property.Object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
            return;

        validator.AddMissingNestedRules(property.Object, OffersRules);
    }

    private static void ValidateApplicationCategory(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // A null value is left alone. Otherwise the value's text is passed through
        // SchemaHelper.NormaliseSchemaType, and the result must equal one of the case labels
        // exactly.
        if (property.Value == null)
        {
            return;
        }

        switch (SchemaHelper.NormaliseSchemaType(property.Value.ToString()!.AsSpan()))
        {
            // Each listed category is accepted by breaking out without any change; the case labels
            // only mark the allowed names.
            case "GameApplication":
                break;
            case "HomeApplication":
                break;
            case "SocialNetworkingApplication":
                break;
            case "TravelApplication":
                break;
            case "SportsApplication":
                break;
            case "DesignApplication":
                break;
            case "DriverApplication":
                break;
            case "HealthApplication":
                break;
            case "ShoppingApplication":
                break;
            case "BusinessApplication":
                break;
            case "SecurityApplication":
                break;
            case "LifestyleApplication":
                break;
            case "DeveloperApplication":
                break;
            case "UtilitiesApplication":
                break;
            case "ReferenceApplication":
                break;
            case "EducationalApplication":
                break;
            case "FinanceApplication":
                break;
            case "BrowserApplication":
                break;
            case "CommunicationApplication":
                break;
            case "EntertainmentApplication":
                break;
            case "DesktopEnhancementApplication":
                break;
            case "MultimediaApplication":
                break;

            // Any name outside the list sets IncorrectCategory on the applicationCategory
            // property.
            default:
            {
                property.Error = ErrorType.IncorrectCategory;
                break;
            }
        }
    }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        var review = @object.FindProperty("review", StringComparison.OrdinalIgnoreCase);

        // Either review or aggregateRating satisfies the rule. Only when both are absent are both
        // added as required, so the report shows the two alternatives.
        if (review == null)
        {
            var aggregateRating = @object.FindProperty("aggregateRating", StringComparison.OrdinalIgnoreCase);

            if (aggregateRating == null)
            {   
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "aggregateRating");
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "review");
            }
        }
    }
}
