/*
 * Validates paywall markup on objects of the CreativeWork family whose isAccessibleForFree is
 * false. ValidateIfPaywalled is the entry point: it skips objects that are not marked and hasPart
 * children of a marked parent. Otherwise it runs a new validator over the object. ValidateObject
 * then checks each hasPart object for missing nested properties and for a @type that is not
 * WebPageElement. It also checks for cssSelector text made of anything but class selectors.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using Serilog;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class PaywalledContentValidator : GoogleStructuredDataValidator
{
    public PaywalledContentValidator()
        : base(TypeRules, "PaywalledContent", "Subscription and Paywalled Content", true)
    {
    }

    /// <summary>
    /// Static so callers need no instance. The same arguments are passed through to Validate on a
    /// new validator.
    /// </summary>
    internal static void ValidateIfPaywalled(ILogger logger, ValidatorSettings settings, bool isAmp,
        StructuredDataObject @object, StructuredDataObject? parentObject, StructuredDataProperty? property)
    {
        if (!IsMarkedPaywalled(@object))
        {
            return;
        }

        // Google requires that a paywalled resource be marked as such directly.
        // Children of paywalled parts may be tagged as paywalled, but will be validated as part of the parent.
        // https://developers.google.com/search/docs/appearance/structured-data/paywalled-content
        if (property?.Name.Equals("hasPart", StringComparison.Ordinal) is true &&
            parentObject is not null && IsMarkedPaywalled(parentObject))
        {
            return;
        }

        var validator = new PaywalledContentValidator();
        validator.Validate(logger, settings, isAmp, @object, parentObject, property);
    }

    /// <summary>
    /// Matched ordinally, so the case must be exact. IsSupportedType tests every subtype list entry
    /// against this set.
    /// </summary>
    private static readonly FrozenSet<string> SupportedTypes =
        new[]
            {
                "Article",
                "NewsArticle",
                "Blog",
                "Comment",
                "Course",
                "HowTo",
                "Message",
                "Review",
                "WebPage",
            }
            .ToFrozenSet(StringComparer.Ordinal);

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("isAccessibleForFree"),
        Recommended("hasPart", "WebPageElement"),
    ];

    /// <summary>
    /// Matches one or more ".name" tokens with no gaps, each name starting with a letter or
    /// underscore, optionally after one hyphen. ".paywall" and ".a.b" match, while "#id", ".1x" and
    /// "div.x" do not.
    /// </summary>
    private static readonly Regex ClassNames = new Regex(@"^(\.-?[A-Za-z_][\w-]*)+$", RegexOptions.Compiled);

    private static readonly ValidatorProperty[] HasPartRules =
    [
        Recommended("@type"),
        Recommended("cssSelector"),
        Recommended("isAccessibleForFree"),
    ];

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        foreach (var prop in @object.Properties)
        {
            if (prop.Object is not null && prop.Name.Equals("hasPart", StringComparison.Ordinal))
            {
                //  May only be present on WebPage elements.
                // https://developers.google.com/search/docs/appearance/structured-data/paywalled-content#paywalled-elements-and-css-selectors
                AddMissingNestedRules(prop.Object, HasPartRules);

                var name = prop.Object.FindProperty("@type", StringComparison.Ordinal);
                // Flags the @type property when the subtypes are unknown or lack WebPageElement.
                // An absent @type is left to the missing-rule pass.
                if (name is not null && prop.Object.TypeSubTypesOrNull?.Contains("WebPageElement") is not true)
                {
                    name.Error = ErrorType.BreaksGoogleGuidelines;
                }

                foreach (var childProp in prop.Object.Properties)
                {
                    // Skips object values and properties already in error, so an earlier error is
                    // kept.
                    if (childProp is null || childProp.Object is not null || childProp.Error is not null)
                    {
                        continue;
                    }

                    // cssSelector strings.
                    if (childProp.Value is string value && childProp.Name.Equals("cssSelector", StringComparison.Ordinal) &&
                        !IsClassSelector(value))
                    {
                        childProp.Error = ErrorType.CssSelectorMustBeClassSelector;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Splits on commas, then on whitespace. ".a .b, .c" passes, while ".a, " fails because its
    /// second set is empty, and ".a &gt; .b" fails on "&gt;".
    /// </summary>
    private static bool IsClassSelector(string selector)
    {
        // Google's docs allow comma-separated selector sets,
        // where each selector may be a compound of one or more '.classname' tokens, e.g. ".a .b, .c".
        // Do not allow IDs, attributes, or other element selectors.
        var sets = selector.Split([','], StringSplitOptions.TrimEntries);
        foreach (var set in sets)
        {
            var parts = set.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !Array.TrueForAll(parts, ClassNames.IsMatch))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsMarkedPaywalled(StructuredDataObject @object)
    {
        // Both conditions must hold. An unsupported type, or a flag that is missing or true, means
        // the object is not paywalled.
        return IsSupportedType(@object) && IsFalse(@object.FindProperty("isAccessibleForFree", StringComparison.Ordinal));
    }

    private static bool IsSupportedType(StructuredDataObject @object)
    {
        // A null table means the types are unknown, which counts as unsupported.
        var subTypesByName = @object.SchemaTypeSubTypesOrNull;
        if (subTypesByName is null)
        {
            return false;
        }

        foreach (var subTypes in subTypesByName.Values)
        {
            if (subTypes is null || subTypes.Count == 0)
            {
                continue;
            }

            // A list whose first entry is CreativeWork is accepted without consulting
            // SupportedTypes.
            if (subTypes[0].Equals("CreativeWork", StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var subType in subTypes)
            {
                if (SupportedTypes.Contains(subType))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A bool false or the text "false" in any case, after trimming and SchemaHelper normalising,
    /// counts as false. Numbers and other values never do, so 0 is not read as false.
    /// </summary>
    private static bool IsFalse(StructuredDataProperty? property) => property?.Value switch
    {
        bool value => !value,
        string value => string.Equals(SchemaHelper.NormaliseSchemaType(value.Trim()), bool.FalseString, StringComparison.OrdinalIgnoreCase),
        _ => false
    };
}
