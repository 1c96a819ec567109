// ReSharper disable InconsistentNaming
using System.Globalization;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class LocalBusinessValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Hands TypeRules to the base with the schema type "LocalBusiness" and the feature label
    /// "Local Business", which OpeningHoursSpecificationValidator compares against exactly.
    /// </summary>
    public LocalBusinessValidator() : base(TypeRules, "LocalBusiness", "Local Business", true)
    {
    }

    /// <summary>
    /// Returns the Nested table of rule arrays for the "geo" and "openingHoursSpecification"
    /// properties.
    /// </summary>
    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    /// <summary>
    /// Keep the order of these entries: ReviewedBusinessRules takes the first six by position, so
    /// inserting or moving an entry above "telephone" changes which rules a reviewed business gets.
    /// </summary>
    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("address", "PostalAddress"),
        Required("name"),
        Recommended("aggregateRating", "AggregateRating"),
        Recommended("geo", "GeoCoordinates", ValidateGeo),
        Recommended("priceRange", validate: PriceRange),
        Recommended("telephone"),
        Recommended("url"),
        Recommended("openingHoursSpecification|openingHours", "OpeningHoursSpecification", ValidateOpeningHours),
        Recommended("review", "Review")
    ];

    /// <summary>
    /// Holds entries 0 to 5: address, name, aggregateRating, geo, priceRange and telephone. It
    /// drops url, opening hours and review for a business that is the subject of a Review.
    /// </summary>
    private static readonly ValidatorProperty[] ReviewedBusinessRules = TypeRules[..6];

    /// <summary>
    /// Added in ValidateObject only when IsA finds Restaurant.
    /// </summary>
    private static readonly ValidatorProperty RestaurantRule = Recommended("servesCuisine");
    /// <summary>
    /// Added in ValidateObject only when IsA finds FoodEstablishment. Both IsA checks run
    /// separately, so an object that matches both types gets both rules.
    /// </summary>
    private static readonly ValidatorProperty FoodEstablishmentRule = Recommended("menu|hasMenu");

    private static readonly ValidatorProperty[] GeoRules =
    [
        Recommended("latitude"),
        Recommended("longitude")
    ];

    private static readonly ValidatorProperty[] OpeningHoursRules =
    [
        Recommended("closes"),
        Recommended("dayOfWeek"),
        Recommended("opens")
    ];

    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["geo"] = GeoRules,
            ["openingHoursSpecification"] = OpeningHoursRules,
        };

    /// <summary>
    /// Acts only when geo holds an object. A plain text geo value gets no latitude or longitude
    /// check.
    /// </summary>
    private static void ValidateGeo(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object is not null)
        {
            validator.AddMissingNestedRules(property.Object, GeoRules);
        }
    }

    private static void ValidateOpeningHours(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object is null)
        {
            return;
        }

        validator.AddMissingNestedRules(property.Object, OpeningHoursRules);

        // Runs after the missing-rule pass. Each call skips a property that is absent, is an
        // object or already has an error.
        CheckTime(property.Object.FindProperty("opens", StringComparison.Ordinal));
        CheckTime(property.Object.FindProperty("closes", StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts two-digit 24-hour times with optional seconds, then nothing, a literal Z or an
    /// offset. For example "09:00", "09:00:30Z" and "09:00+02:00" pass, while "9am" fails.
    /// </summary>
    private static readonly string[] TimeFormats = ["HH:mm", "HH:mm:ss", "HH:mm'Z'", "HH:mm:ss'Z'", "HH:mmzzz", "HH:mm:sszzz"];

    private static void CheckTime(StructuredDataProperty? time)
    {
        var s = time?.Value?.ToString();
        // Returns early so that an earlier error is never replaced and object or empty values are
        // not parsed.
        if (time?.Object is not null || time?.Error is not null || string.IsNullOrEmpty(s))
        {
            return;
        }

        // Only the success of the parse matters; the value is thrown away. AssumeUniversal affects
        // only how an input without an offset would be read.
        if (!DateTimeOffset.TryParseExact(s, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
        {
            time.Error = ErrorType.InvalidTimeValue;
        }
    }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // The business is the item of a Review, so the rules become the six-entry subset. The
        // early return also skips the department, menu and restaurant handling below.
        if (!string.IsNullOrEmpty(parentObject?.SchemaType) &&
            parentObject.SchemaType.Equals("Review", StringComparison.OrdinalIgnoreCase))
        {
            // Must be reviewing a business thing.
            ClearRules();
            foreach (var r in ReviewedBusinessRules)
            {
                AddValidatorProperty(r);
            }

            return;
        }

        // Rebuilds the full rule list without "address". The method does not return here, so the
        // menu and restaurant steps still run.
        if (property?.Name.Equals("department", StringComparison.Ordinal) is true)
        {
            // Don't add missing address for department.
            ClearRules();
            foreach (var r in TypeRules)
            {
                if (!r.Name.Equals("address", StringComparison.Ordinal))
                {
                    AddValidatorProperty(r);
                }
            }
        }

        // Invalid property that should be ignored.
        var menu = @object.FindProperty("menu", StringComparison.OrdinalIgnoreCase);
        if (menu is not null)
        {
            menu.Error = null;
        }

        if (IsA(@object, "Restaurant"))
        {
            AddValidatorProperty(RestaurantRule);
        }

        if (IsA(@object, "FoodEstablishment"))
        {
            AddValidatorProperty(FoodEstablishmentRule);
        }
    }

    /// <summary>
    /// Matches SchemaType exactly (ordinal) or looks the name up in TypeSubTypesOrNull. A null
    /// subtype list counts as no match.
    /// </summary>
    private static bool IsA(StructuredDataObject @object, string type)
    {
        return @object.SchemaType.Equals(type, StringComparison.Ordinal) ||
               @object.TypeSubTypesOrNull?.Contains(type) is true;
    }
}
