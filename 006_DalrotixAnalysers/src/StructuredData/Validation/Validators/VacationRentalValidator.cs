/*
 * Validates VacationRental objects against the required and recommended properties in TypeRules,
 * with nested rule sets keyed by property path in Nested. Delegates attached to the containsPlace,
 * latitude|geo, address and review rules pass each nested object and its rule array to the
 * validator's AddMissingNestedRules. After that, PostObjectValidation flags the first image
 * property when the object has fewer than eight image properties. It also flags latitude or
 * longitude values with fewer than five decimal places, both on the object itself and inside its
 * geo object. Neither check replaces an error a property already carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

/// <summary>
/// https://schema.org/VacationRental
/// </summary>
public sealed class VacationRentalValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Counted as separate properties named "image" on one object; with seven, the first image
    /// property gets VacationRentalTooFewImages.
    /// </summary>
    private const int MinimumImages = 8;
    /// <summary>
    /// Digits required after the decimal point of a latitude or longitude value, as counted by
    /// DecimalPlaces.
    /// </summary>
    private const int MinimumDecimalPlaces = 5;

    public VacationRentalValidator()
        : base(TypeRules, "VacationRental", "Vacation Rental")
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    /// <summary>
    /// Runs the image-count and coordinate-precision checks; parentObject and isAmp are not used
    /// here.
    /// </summary>
    protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
    {
        // Hotel example has 23 images!!
        // https://developers.google.com/search/docs/appearance/structured-data/vacation-rental#example-json-ld
        StructuredDataProperty first = null;
        int imageCount = 0;

        // Names are matched ordinally, so "Image" is not counted.
        foreach (StructuredDataProperty property in @object.Properties)
        {
            if (property.Name.Equals("image", StringComparison.Ordinal))
            {
                // The error is attached only to the first image property, so a shortfall is
                // reported once rather than on every image.
                first ??= property;
                imageCount++;
            }
        }

        if (first != null)
        {
            // An error already set on that property is kept, and the count check is skipped.
            if (!first.Error.HasValue && imageCount < MinimumImages)
            {
                first.Error = ErrorType.VacationRentalTooFewImages;
            }
        }

        // Coordinates may sit directly on the object or inside geo; a missing geo, or a geo given
        // as a plain value, yields null, which CheckPrecision ignores.
        CheckPrecision(@object);
        CheckPrecision(@object.FindProperty("geo", StringComparison.Ordinal)?.Object);
    }

    private static void CheckPrecision(StructuredDataObject coordinates)
    {
        if (coordinates == null)
        {
            return;
        }

        foreach (StructuredDataProperty property in coordinates.Properties)
        {
            // Only primitive values are checked; nested objects under latitude or longitude are
            // skipped.
            if (property == null || property.Object != null)
            {
                continue;
            }

            if (!property.Error.HasValue
                && property.Value is object val
                && (property.Name.Equals("latitude", StringComparison.Ordinal)
                    || property.Name.Equals("longitude", StringComparison.Ordinal))
                && DecimalPlaces(val) < MinimumDecimalPlaces)
            {
                property.Error = ErrorType.CoordinatePrecisionTooLow;
            }
        }
    }

    /// <summary>
    /// A decimal reports its Scale, which counts trailing zeros, so 51.50000m gives 5. Any other
    /// value is parsed from its text: "51.5074" gives 4 and is flagged, "51" gives 0, and counting
    /// stops at the first non-digit, so "1.23e5" gives 2.
    /// </summary>
    private static int DecimalPlaces(object value)
    {
        if (value is decimal dec)
        {
            return dec.Scale;
        }

        string text = (value.ToString() ?? string.Empty).Trim();
        int decimalPoint = text.IndexOf('.');
        if (decimalPoint < 0)
        {
            return 0;
        }

        int count = 0;
        for (int i = decimalPoint + 1; i < text.Length && char.IsAsciiDigit(text[i]); i++)
        {
            count++;
        }

        return count;
    }

    #region TypeRules
    /// <summary>
    /// The ValidateGeo delegate is attached only to the latitude|geo entry, so the geo object's
    /// nested rules are added once, not again through longitude|geo.
    /// </summary>
    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("containsPlace", null, ValidateContainsPlace),
        Required("identifier"),
        Required("image"),
        Required("latitude|geo", null, ValidateGeo),
        Required("longitude|geo"),
        Required("name"),

        // docs recommended
        Recommended("additionalType"),
        Recommended("address", null, ValidateAddress),
        Recommended("aggregateRating", "AggregateRating"),
        Recommended("brand"),
        Recommended("checkinTime"),
        Recommended("checkoutTime"),
        Recommended("description"),
        Recommended("knowsLanguage"),
        Recommended("review", "Review", ValidateReview)
    ];
    #endregion TypeRules

    #region NestedRules

    /// <summary>
    /// Enumerates the nested rules inline where JSON name clashes with .NET type name.
    /// </summary>
    private static readonly ValidatorProperty[] AccommodationRules =
    [
        // https://schema.org/containsPlace#occupancy
        Required("occupancy", "QuantitativeValue"),

        // docs recommended
        Recommended("additionalType"),
        Recommended("amenityFeature"),
        Recommended("bed"),
        Recommended("floorSize"),
        Recommended("numberOfBathroomsTotal"),
        Recommended("numberOfBedrooms"),
        Recommended("numberOfRooms")
    ];

    /// <summary>
    /// Applied to a containsPlace occupancy object by ValidateContainsPlace.
    /// </summary>
    private static readonly ValidatorProperty[] OccupancyRules =
    [
        Required("value")
    ];

    /// <summary>
    /// Applied to each bed object found inside containsPlace.
    /// </summary>
    private static readonly ValidatorProperty[] BedRules =
    [
        // docs recommended
        Recommended("numberOfBeds"),
        Recommended("typeOfBed")
    ];

    /// <summary>
    /// Applied to a geo object, whose latitude and longitude are then also checked by
    /// CheckPrecision.
    /// </summary>
    private static readonly ValidatorProperty[] GeoRules =
    [
        // Hotel - Not wrapped
        Required("latitude"),
        Required("longitude")
    ];

    /// <summary>
    /// Applied by ValidateAddress when address is an object rather than a plain string.
    /// </summary>
    private static readonly ValidatorProperty[] AddressRules =
    [
        // docs recommended
        Recommended("addressCountry"),
        Recommended("addressLocality"),
        Recommended("addressRegion"),
        Recommended("postalCode"),
        Recommended("streetAddress")
    ];

    /// <summary>
    /// Applied by ValidateReview to each review given as an object.
    /// </summary>
    private static readonly ValidatorProperty[] ReviewRules =
    [
        Required("datePublished"),

        // docs recommended
        Recommended("contentReferenceTime")
    ];
    #endregion NestedRules

    #region NestedProperties
    /// <summary>
    /// Keys are property paths, with a dot for deeper nesting such as "containsPlace.bed"; this
    /// dictionary is what NestedRules exposes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            // Schema: https://schema.org/VacationRental
            // Example: https://developers.google.com/search/docs/appearance/structured-data/vacation-rental#holiday-home

            // docs recommended
            { "address", AddressRules },

            { "containsPlace", AccommodationRules },
            { "containsPlace.bed", BedRules },
            { "containsPlace.occupancy", OccupancyRules },

            // Not in Google docs - this is from "Hotel" example
            { "geo", GeoRules },

            { "review",  ReviewRules }
        };
    #endregion NestedProperties

    #region Delegates
    /// <summary>
    /// Adds AccommodationRules to the place, then OccupancyRules or BedRules to its occupancy and
    /// bed objects; a containsPlace given as a plain value gets no nested rules.
    /// </summary>
    private static void ValidateContainsPlace(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        StructuredDataObject place = property.Object;
        if (place == null)
        {
            return;
        }

        validator.AddMissingNestedRules(place, AccommodationRules);
        foreach (StructuredDataProperty placeProperty in place.Properties)
        {
            // Plain-valued place properties have no nested object to receive rules.
            if (placeProperty.Object == null)
            {
                continue;
            }

            if (placeProperty.Name.Equals("occupancy", StringComparison.Ordinal))
            {
                validator.AddMissingNestedRules(placeProperty.Object, OccupancyRules);
            }
            else if (placeProperty.Name.Equals("bed", StringComparison.Ordinal))
            {
                validator.AddMissingNestedRules(placeProperty.Object, BedRules);
            }
        }
    }

    /// <summary>
    /// A geo given as a plain value is skipped, since there is no object to add latitude and
    /// longitude rules to.
    /// </summary>
    private static void ValidateGeo(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object != null)
        {
            validator.AddMissingNestedRules(property.Object, GeoRules);
        }
    }

    /// <summary>
    /// A plain-string address gets no address component rules.
    /// </summary>
    private static void ValidateAddress(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object != null)
        {
            validator.AddMissingNestedRules(property.Object, AddressRules);
        }
    }

    /// <summary>
    /// Only object-valued reviews receive the datePublished requirement.
    /// </summary>
    private static void ValidateReview(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        if (property.Object != null)
        {
            validator.AddMissingNestedRules(property.Object, ReviewRules);
        }
    }
    #endregion Delegates
}
