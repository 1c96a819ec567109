/*
 * Validates Organization objects. The class also serves as a base for related types, which supply
 * their own rules and type name. ValidateObject marks a top-level organization that has a logo and
 * no feature yet as the Logo feature. For Logo-feature objects only, PostObjectValidation then
 * checks each address object that is not an @id reference against the address rules and the
 * alpha-2 country code check. It also checks the logo's width and height against a 112-pixel
 * minimum.
 */
using System.Globalization;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class OrganizationValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Pixels, applied to width and height separately. One known side below it is enough to flag
    /// the logo.
    /// </summary>
    private const int MinimumLogoSize = 112;

    public OrganizationValidator(string name) : base(TypeRules, name, default, false)
    {
    }

    public OrganizationValidator() : this("Organization")
    {
    }

    /// <summary>
    /// Lets a derived validator replace TypeRules while keeping the address nesting and logo
    /// handling.
    /// </summary>
    protected OrganizationValidator(ValidatorProperty[] typeRules, string name) : base(typeRules, name, default, false)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        Recommended("logo"),
        Recommended("name"),
        Recommended("url")
    ];

    private static readonly ValidatorProperty[] AddressRules =
    [
        Recommended("addressCountry"),
        Recommended("addressLocality"),
        Recommended("postalCode"),
        Recommended("streetAddress")
    ];

    private static readonly Dictionary<string, ValidatorProperty[]> Nested =
        new()
        {
            ["address"] = AddressRules,
        };


    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // The logo test ignores case. The IsGoogleFeature check keeps an existing feature label
        // from being overwritten.
        if (parentObject is null && @object.HasProperty("logo", StringComparison.OrdinalIgnoreCase) &&
            !@object.IsGoogleFeature)
        {
            @object.GoogleSearchFeature = "Logo";
            @object.IsGoogleFeature = true;
        }
    }

    protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp)
    {
        if (!string.Equals(@object.GoogleSearchFeature, "Logo", StringComparison.Ordinal))
        {
            return;
        }

        foreach (var prop in @object.Properties)
        {
            // Names here are matched case-sensitively, unlike the case-insensitive logo test in
            // ValidateObject.
            if (prop.Object is not null && prop.Name.Equals("address", StringComparison.Ordinal))
            {
                // See whether it is just a reference to an address already defined elsewhere
                if (prop.Object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AddMissingNestedRules(prop.Object, AddressRules);
                CheckCountryCode(prop.Object.FindProperty("addressCountry", StringComparison.OrdinalIgnoreCase));
            }
            else if (prop.Name.Equals("logo", StringComparison.Ordinal))
            {
                // See if logo is large enough (if we can tell)
                CheckLogoSize(prop);
            }
        }
    }

    private static void CheckLogoSize(StructuredDataProperty? logo)
    {
        // Don't add error if something invalid found already
        if (logo?.Object is not { } logoObject || logo.Error is not null)
        {
            return;
        }

        var width = Pixels(logoObject.FindProperty("width", StringComparison.Ordinal));
        var height = Pixels(logoObject.FindProperty("height", StringComparison.Ordinal));

        // A missing or unreadable side is ignored. For example, width 100 with no height is
        // flagged, and 112 by 112 passes.
        if ((width is not null && width < MinimumLogoSize) || (height is not null && height < MinimumLogoSize))
        {
            logo.Error = ErrorType.LogoTooSmall;
        }
    }

    private static decimal? Pixels(StructuredDataProperty? size)
    {
        // Takes the size either from a nested "value" property, when the size is an object, or
        // from the plain value.
        object? value = size?.Object is not null
            ? size.Object.FindProperty("value", StringComparison.Ordinal)?.Value
            : size?.Value;

        if (value is decimal decimalValue)
        {
            return decimalValue;
        }

        var text = value?.ToString()?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Removes a "px" suffix in any case and the space before it, so "150 px" becomes "150".
        if (text.EndsWith("px", StringComparison.OrdinalIgnoreCase))
        {
            text = text[..^2].TrimEnd();
        }

        // NumberStyles.Number accepts signs, decimals and thousands separators, so "1,024" gives
        // 1024. Text such as "large" gives null and counts as unknown.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static void CheckCountryCode(StructuredDataProperty? country)
    {
        // Don't add error if something invalid found already
        if (country?.Object is not null || country?.Value is null)
        {
            return;
        }

        var value = country.Value.ToString()?.Trim() ?? string.Empty;
        // A blank country, after trimming, is not flagged. Any other text must pass
        // CountryCodes.IsAlpha2.
        if (value.Length > 0 && !CountryCodes.IsAlpha2(value))
        {
            country.Error = ErrorType.IncorrectCountyCode;
        }
    }
}
