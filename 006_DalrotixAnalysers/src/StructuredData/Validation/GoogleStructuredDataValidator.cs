/*
 * Checks one structured-data object against a list of property rules, flags property-level
 * problems and records required or recommended properties that are missing. A rule set is the
 * static array given to the constructor plus rules added at runtime, and RuleCount/RuleAt read the
 * two as one ordered sequence. Validate stores the settings, runs the subclass hooks around the
 * built-in passes, and hands nested objects to validators taken from GoogleStructuredDataFactory.
 * Each pass skips a property that already has an Error, so the first error recorded on a property
 * is the one that stays. The object is marked validated at the end, which callers use to stop
 * trying further validators.
 */
using Serilog;
using Dalrotix.Analysers.StructuredData.Validation.Validators;

namespace Dalrotix.Analysers.StructuredData.Validation;

public abstract class GoogleStructuredDataValidator : BaseValidator
{
    // Static rule list, walked in place. Ignored once ClearRules has run.
    private readonly ValidatorProperty[] _typeRules;

    // Rules added at runtime; null until one arrives
    private List<ValidatorProperty> _callRules;

    // Latched by ClearRules.
    private bool _typeRulesCleared;

    /// <summary>
    /// Replaced on every Validate call before any hook runs; AddMissingProperty and the
    /// missing-property pass read CollectGoogleRecommnedations from it.
    /// </summary>
    protected ValidatorSettings Settings { get; private set; }

    public string Name { get; internal set; }

    private string GoogleSnippetName { get; set; }

    private bool IsGoogleFeature { get; set; }

    /// <summary>
    /// These overloads all chain into the full constructor, passing an empty static rule array when
    /// none is given.
    /// </summary>
    protected GoogleStructuredDataValidator(string name, bool isGoogleFeature) : this(Array.Empty<ValidatorProperty>(), name, null, isGoogleFeature)
    {
    }

    protected GoogleStructuredDataValidator(string name, string googleSnippetName) : this(Array.Empty<ValidatorProperty>(), name, googleSnippetName)
    {
    }

    protected GoogleStructuredDataValidator(string name, string googleSnippetName = null, bool isGoogleFeature = false) : this(Array.Empty<ValidatorProperty>(), name, googleSnippetName, isGoogleFeature)
    {
    }

    protected GoogleStructuredDataValidator(ValidatorProperty[] typeRules, string name, bool isGoogleFeature) : this(typeRules, name, null, isGoogleFeature)
    {
    }

    /// <summary>
    /// Nested-object rules; validators with nested properties override.
    /// </summary>
    internal virtual IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules { get; } = new Dictionary<string, ValidatorProperty[]>();

    protected GoogleStructuredDataValidator(ValidatorProperty[] typeRules, string name, string googleSnippetName = null, bool isGoogleFeature = false)
    {
        _typeRules = typeRules;
        Name = name;
        IsGoogleFeature = isGoogleFeature;
        // The snippet name is stored only for feature validators; otherwise GoogleSnippetName
        // stays null, even when a snippet name was passed in.
        if (IsGoogleFeature && !string.IsNullOrEmpty(googleSnippetName))
        {
            GoogleSnippetName = googleSnippetName;
        }
    }

    /// <summary>
    /// All rules in effect, in order — static then call.
    /// </summary>
    internal IEnumerable<ValidatorProperty> Rules
    {
        get
        {
            // RuleCount is read again on each step, so a rule added or cleared while the sequence
            // is being enumerated changes what is yielded next.
            for (var i = 0; i < RuleCount; i++)
            {
                yield return RuleAt(i);
            }
        }
    }

    /// <summary>
    /// Static rules as-is (not cleared).
    /// </summary>
    internal ValidatorProperty[] TypeRules => _typeRules;

    /// <summary>
    /// Null for a validator that is not a feature; otherwise the snippet name if one was stored,
    /// else Name.
    /// </summary>
    internal string GoogleFeatureName => IsGoogleFeature ? (GoogleSnippetName ?? Name) : null;

    /// <summary>
    /// For example, 3 static rules and 2 runtime rules give 5, but after ClearRules and one new
    /// runtime rule it gives 1.
    /// </summary>
    private int RuleCount => (_typeRulesCleared ? 0 : _typeRules.Length) + (_callRules?.Count ?? 0);

    private ValidatorProperty RuleAt(int index)
    {
        var offset = _typeRulesCleared ? 0 : _typeRules.Length;
        // Static rules occupy the low indexes and runtime rules follow them. With 3 static rules,
        // index 4 maps to _callRules[1]; once cleared, the offset is 0 and every index maps to
        // _callRules.
        return index < offset ? _typeRules[index] : _callRules[index - offset];
    }

    public static bool TryAddRequiredPropertyIfMissing(StructuredDataObject @object, string propertyName, out StructuredDataProperty property)
    {
        // The lookup ignores case, so an existing "Name" satisfies a request for "name".
        property = @object.FindProperty(propertyName, StringComparison.OrdinalIgnoreCase);
        if (property != null)
        {
            // property exists, no need to add anything
            return false;
        }

        // add missing required property
        @object.AddMissingProperty(new StructuredDataProperty(@object)
        {
            Name = propertyName,
            Error = ErrorType.RequiredProperty,
        });
        // When a missing entry is added, the out parameter stays null; it refers to a property
        // only when one already existed and false is returned.
        return true;
    }

    /// <summary>
    /// The runtime list is created on the first addition.
    /// </summary>
    protected void AddValidatorProperty(ValidatorProperty validatorProperty)
    {
        (_callRules ??= new()).Add(validatorProperty);
    }

    /// <summary>
    /// Adds a rule requiring the named property, on the object the validator
    /// is running on.
    /// </summary>
    protected void AddRequiredValidatorProperty(string name)
    {
        AddValidatorProperty(Required(name));
    }

    /// <summary>
    /// Adds a recommendation for the named property, on the object the
    /// validator is running on.
    /// </summary>
    protected void AddRecommendedValidatorProperty(string name)
    {
        AddValidatorProperty(Recommended(name));
    }

    /// <summary>
    /// Discards all rules in effect — the static ones included — leaving only
    /// those added afterwards via the Add*Validator* helpers.
    /// </summary>
    protected void ClearRules()
    {
        // The latch is never reset, so the static rules stay out of effect for the rest of this
        // instance's life, and earlier runtime rules are dropped as well.
        _typeRulesCleared = true;
        _callRules?.Clear();
    }

    /// <summary>
    /// A rule that the named property must be present. Recommendations
    /// (<see cref="Recommended(string,string,System.Action{GoogleStructuredDataValidator,StructuredDataObject,StructuredDataProperty})"/>)
    /// are just this with <see cref="ValidationConstraint.Recommended"/>:
    /// absence is collected, but only surfaces when recommendations are
    /// enabled in settings. Vertical bar for alternatives (e.g. author|creator).
    /// </summary>
    protected static ValidatorProperty Required(
        string name,
        string thing = null,
        Action<GoogleStructuredDataValidator, StructuredDataObject, StructuredDataProperty> validate = null)
        => new()
        {
            Name = name,
            Constraint = ValidationConstraint.Required,
            Thing = thing,
            Validate = validate,
        };

    /// <summary>
    /// Same shape as Required. A missing property under this rule is recorded only when settings
    /// collect recommendations.
    /// </summary>
    protected static ValidatorProperty Recommended(
        string name,
        string thing = null,
        Action<GoogleStructuredDataValidator, StructuredDataObject, StructuredDataProperty> validate = null)
        => new()
        {
            Name = name,
            Constraint = ValidationConstraint.Recommended,
            Thing = thing,
            Validate = validate,
        };
    /// <summary>
    /// The object may be the root of a page or a nested value; parentObject and property tell the
    /// hooks where it sits.
    /// </summary>
    public void Validate(ILogger logger, ValidatorSettings settings, bool isAmp, StructuredDataObject @object, StructuredDataObject parentObject = null, StructuredDataProperty property = null)
    {
        // The feature stamp is applied only while the object is not yet a feature, so a later
        // non-feature validator cannot clear a feature stamp set earlier.
        if (!@object.IsGoogleFeature)
        {
            if (IsGoogleFeature)
            {
                @object.GoogleSearchFeature = GoogleSnippetName ?? Name;
            }
            @object.IsGoogleFeature = IsGoogleFeature;
        }

        if (@object.Error != null)
        {
            // A broken-JSON object is left as it is. Any other object-level error is cleared so
            // this run can set it again.
            if (@object.Error == ErrorType.JsonBroken)
            {
                return;
            }
            @object.Error = null;
        }

        // Settings has to be set before the steps below, because the missing-property logic reads
        // it.
        Settings = settings;

        // The order matters. The subclass hook and the rule callbacks run first, so their errors
        // take precedence over the generic URL and HTML checks, which skip properties that already
        // have an error.
        ValidateObject(@object, parentObject, isAmp, property);
        ValidateGoogleStructuredProperties(logger, @object, isAmp);
        CheckUrlsAreAbsolute(@object);
        CheckForHtmlInNameProperties(@object);
        AddMissingPropertiesAndMarkAsNotFound(@object);
        PostObjectValidation(@object, parentObject, isAmp);
        // Callers, including the nested dispatch and the top-level loop, stop trying further
        // validators once this flag is set.
        @object.IsValidated = true;

        // The paywall validator is excluded so that running it does not trigger itself again.
        if (this is not PaywalledContentValidator)
        {
            PaywalledContentValidator.ValidateIfPaywalled(logger, settings, isAmp, @object, parentObject, property);
        }
    }

    private void ValidateGoogleStructuredProperties(ILogger logger, StructuredDataObject @object, bool isAmp)
    {
        foreach (var property in @object.Properties)
        {
            // A scalar value is checked against a rule only on feature objects. The exact rule
            // name is tried first, then each rule's alternatives.
            if (property.Object == null)
            {
                if (property.Value != null && @object.IsGoogleFeature)
                {
                    var rule = FindRule(property.Name, false) ?? FindRule(property.Name, true);
                    if (rule != null)
                    {
                        rule.Validate?.Invoke(this, @object, property);
                        CheckValueIsAnEntity(property, rule);
                    }
                }

                continue;
            }

            // Nested objects already validated, or with no type, are not dispatched again.
            if (property.Object.IsValidated || string.IsNullOrEmpty(property.Object.SchemaType))
            {
                continue;
            }

            var validatorProperty = FindRule(property.Name, false) ?? FindRule(property.Name, true);
            if (validatorProperty == null)
            {
                var subTypes = property.Object.SchemaTypeSubTypesOrNull;

                // With no matching rule, the nested object is validated by its declared sub-types.
                // Types containing ':' are left alone.
                if (subTypes == null || string.IsNullOrEmpty(property.Object.SchemaType) || property.Object.SchemaType.Contains(':'))
                {
                    continue;
                }

                // find the first valid validator, then stop
                foreach (var subType in subTypes.Keys)
                {
                    var types = subTypes[subType];
                    // Null or empty type lists are skipped. The first validator that marks the
                    // object validated ends the search.
                    if (types is { Count: > 0 })
                    {
                        GoogleStructuredDataFactory.GetValidator(types)?.Validate(logger, Settings, isAmp, property.Object, @object, property);
                        if (property.Object.IsValidated)
                        {
                            break;
                        }
                    }
                }

                continue;
            }

            // A rule expecting ListItem dispatches by sub-types only when the nested object really
            // is a ListItem. Otherwise the generic handling below still runs.
            if (!string.IsNullOrEmpty(validatorProperty.Thing) && validatorProperty.Thing.Equals("ListItem"))
            {
                var subTypes = property.Object.SchemaTypeSubTypesOrNull;

                if (subTypes != null
                    && !string.IsNullOrEmpty(property.Object.SchemaType)
                    && property.Object.SchemaType.Equals("ListItem"))
                {
                    // find the first valid validator, then stop
                    foreach (var subType in subTypes.Keys)
                    {
                        var types = subTypes[subType];
                        if (types is { Count: > 0 })
                        {
                            GoogleStructuredDataFactory.GetValidator(types)?.Validate(logger, Settings, isAmp, property.Object, @object, property);
                            if (property.Object.IsValidated)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // A nested object already validated by the ListItem path is skipped; the remaining
            // properties are still checked in this pass.
            if (property.Object?.IsValidated == true)
            {
                continue;
            }

            // The rule's own callback runs before the nested object is handed on to a type
            // validator.
            validatorProperty.Validate?.Invoke(this, @object, property);

            if (!string.IsNullOrEmpty(validatorProperty.Thing))
            {
                if (validatorProperty.Thing.IndexOf('|') > -1)
                {
                    var things = validatorProperty.Thing.Split('|', StringSplitOptions.RemoveEmptyEntries);

                    // For alternatives such as "Text|Person", a non-empty scalar value is accepted
                    // as text and no nested validator runs.
                    if (property.Value != null && things.Contains("Text") && !string.IsNullOrEmpty(property.Value.ToString()))
                    {
                        continue;
                    }

                    foreach (var thing in things)
                    {
                        // Only the alternative equal to the nested object's SchemaType is used.
                        // The first one that has a validator wins.
                        if (property.Object.SchemaType != thing)
                        {
                            continue;
                        }

                        var validator = GoogleStructuredDataFactory.GetValidator(thing);
                        if (validator != null)
                        {
                            validator.Validate(logger, Settings, isAmp, property.Object, @object, property);
                            break;
                        }
                    }
                }
                else
                {
                    GoogleStructuredDataFactory.GetValidator(validatorProperty.Thing)?.Validate(logger, Settings, isAmp, property.Object, @object, property);
                }
            }
            else if (!string.IsNullOrEmpty(property.Object.SchemaType))
            {
                // With no expected type on the rule, the nested object's own type list chooses the
                // validator.
                GoogleStructuredDataFactory.GetValidator(property.Object.TypeSubTypesOrNull)?.Validate(logger, Settings, isAmp, property.Object, @object, property);
            }
        }
    }

    protected virtual void ValidateProperty(StructuredDataObject @object, StructuredDataObject parentObject, StructuredDataProperty property)
    {
    }

    protected virtual void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
    {
    }

    protected virtual void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
    {
    }

    /// <summary>
    /// Resolves a property name against the rules in effect, first match in
    /// order: against the full rule name, or, when partial, against each of
    /// the rule's <see cref="ValidatorProperty.Alternatives"/>.
    /// </summary>
    private ValidatorProperty FindRule(string propertyName, bool partial)
    {
        var count = RuleCount;
        for (var i = 0; i < count; i++)
        {
            var rule = RuleAt(i);
            // Names are compared without regard to case in both modes. The first rule that matches
            // in RuleAt order is returned.
            if (partial
                ? Array.Exists(rule.Alternatives, alternative => alternative.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                : rule.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return rule;
            }
        }

        return null;
    }

    private static void CheckForHtmlInNameProperties(StructuredDataObject @object)
    {
        foreach (var property in @object.Properties)
        {
            // For example, "Tom<br>Smith" or "A</b>" is flagged, while "a < b" is not.
            if (property.Name.Equals("name", StringComparison.OrdinalIgnoreCase) &&
                property.Value != null &&
                property.Error == null &&
                property.Value.ToString() is { Length: > 0 } value &&
                (value.Contains("</", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("/>", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("<br>", StringComparison.OrdinalIgnoreCase)))
            {
                property.Error = ErrorType.ContainsHtml;
            }
        }
    }

    private static void CheckUrlsAreAbsolute(StructuredDataObject @object)
    {
        foreach (var property in @object.Properties)
        {
            // Names such as "contentUrl" or "thumbnailImage" qualify, because only the ending is
            // compared and case is ignored.
            if (property.Error == null && property.Value != null && (property.Name.EndsWith("url", StringComparison.OrdinalIgnoreCase) || property.Name.EndsWith("image", StringComparison.OrdinalIgnoreCase)))
            {
                var url = property.Value.ToString();
                if (!url.StartsWith("https://", StringComparison.Ordinal) && !url.StartsWith("http://", StringComparison.Ordinal))
                {
                    property.Error = ErrorType.UrlShouldBeAbsolute;
                }
            }
        }
    }

    private void AddMissingPropertiesAndMarkAsNotFound(StructuredDataObject @object)
    {
        if (!@object.IsGoogleFeature)
        {
            // this object doesn't benefit from rich results, don't worry about any missing rules
            return;
        }

        var count = RuleCount;
        for (var i = 0; i < count; i++)
        {
            var validatorProperty = RuleAt(i);

            var found = false;
            // A rule name containing '|' is satisfied by any one of its alternatives. Unlike
            // FindRule, this matching is case-sensitive.
            if (validatorProperty.Name.IndexOf('|') > -1)
            {
                foreach (var pName in validatorProperty.Alternatives)
                {
                    foreach (var property in @object.Properties)
                    {
                        if (property.Name != pName)
                        {
                            continue;
                        }

                        // A property that is present but holds neither a nested object nor a
                        // non-empty value is flagged as missing its value, and still counts as
                        // found.
                        if (property.Object == null && (property.Value == null || string.IsNullOrEmpty(property.Value?.ToString())))
                        {
                            property.Error = ErrorType.FieldMissingValue;
                        }

                        found = true;
                        break;
                    }
                }
            }
            else
            {
                foreach (var property in @object.Properties)
                {
                    if (property.Name != validatorProperty.Name)
                    {
                        continue;
                    }

                    if (property.Object == null && (property.Value == null || string.IsNullOrEmpty(property.Value?.ToString())))
                    {
                        property.Error = ErrorType.FieldMissingValue;
                    }

                    found = true;
                    break;
                }
            }

            // This skip comes after the empty-value marking above, so empty values are flagged
            // even for recommendations that are not collected.
            if (validatorProperty.Constraint == ValidationConstraint.Recommended && !Settings.CollectGoogleRecommnedations)
            {
                // ignore recommendations
                continue;
            }

            if (!found)
            {
                // Absent properties are recorded under the rule's PrincipalName, not under the
                // full rule name.
                AddMissingProperty(@object, validatorProperty.Constraint, validatorProperty.PrincipalName);
            }
        }
    }

    protected internal void AddMissingNestedRules(StructuredDataObject nested, ValidatorProperty[] nestedRules)
    {
        // An object holding only "@id" is a reference to another entity, so it is not checked for
        // missing fields.
        if (nested.Properties.Count == 1 && nested.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var rule in nestedRules)
        {
            var found = false;
            // Here matching ignores case and does not stop at the first hit, so every matching
            // scalar property gets the entity check.
            foreach (var ruleName in rule.Alternatives)
            {
                foreach (var property in nested.Properties)
                {
                    if (property.Name.Equals(ruleName, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;

                        if (property.Object == null && property.Value != null)
                        {
                            CheckValueIsAnEntity(property, rule);
                        }
                    }
                }
            }

            if (!found)
            {
                AddMissingProperty(nested, rule.Constraint, rule.PrincipalName);
            }
        }
    }

    private static void CheckValueIsAnEntity(StructuredDataProperty property, ValidatorProperty rule)
    {
        // The check applies only when the rule expects entity types without Text or URL. For
        // example, Thing "Person|Organization" with a plain string value under the principal name
        // is flagged, while "Text|Person" is not.
        if (rule.Constraint is ValidationConstraint.Required or ValidationConstraint.Recommended
            && rule.Thing != null
            && property.Name.Equals(rule.PrincipalName, StringComparison.OrdinalIgnoreCase)
            && !property.Error.HasValue
            && Array.IndexOf(rule.Thing.Split('|'), "Text") < 0
            && Array.IndexOf(rule.Thing.Split('|'), "URL") < 0)
        {
            property.Error = ErrorType.TextWhereEntityExpected;
        }
    }

    protected internal void AddRecommendedOrRequiredProperty(StructuredDataObject @object, ValidationConstraint constraint, string name)
    {
        // Only the first alternative is recorded: "author|creator" becomes "author", and "|author"
        // also becomes "author" because empty entries are dropped.
        if (name.IndexOf('|') > -1)
        {
            name = name.Split('|', StringSplitOptions.RemoveEmptyEntries)[0];
        }

        AddMissingProperty(@object, constraint, name);
    }

    private void AddMissingProperty(StructuredDataObject @object, ValidationConstraint constraint, string principleName)
    {
        // Recommendations are dropped unless settings collect them.
        if (constraint == ValidationConstraint.Recommended && !Settings.CollectGoogleRecommnedations)
        {
            return;
        }

        // The name check is exact, so a name already on the missing list is not added twice.
        if (@object.MissingPropertiesOrNull?.Exists(p => p.Name == principleName) == true)
        {
            return;
        }

        @object.AddMissingProperty(new StructuredDataProperty(@object)
        {
            Name = principleName,
            Error = constraint == ValidationConstraint.Recommended ? ErrorType.RecommendedProperty : ErrorType.RequiredProperty,
        });
    }

    protected static void HasMultipleHighResolutionImages(StructuredDataObject @object)
    {
        // Objects whose Format is not a defined enum value are skipped.
        if (!Enum.IsDefined(@object.Format))
        {
            return;
        }

        var count = 0;
        foreach (var property in @object.Properties)
        {
            if (property.Name.Equals("image", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        // For example, two "image" properties raise HighResolutionImagesMissing, and three or more
        // do not.
        if (count < 3)
        {
            @object.AddTypeError(ErrorType.HighResolutionImagesMissing);
        }
    }

    protected static void ValidateId(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        // Relative references are accepted, so the check rejects only strings that Uri cannot
        // parse either way.
        if (!Uri.TryCreate(property.Value?.ToString() ?? string.Empty, UriKind.RelativeOrAbsolute, out var u))
        {
            property.Error = ErrorType.IdMustBeValidUri;
        }
    }

    /// <summary>
    /// Validates the value as an absolute http(s) URL. A blank value or one
    /// containing whitespace is invalid; a value without a scheme is flagged
    /// as not absolute; any other scheme or unparsable value is invalid.
    /// </summary>
    protected static void CheckWebUrl(StructuredDataProperty property)
    {
        // Only scalar properties without an existing error are checked. The value is trimmed
        // first, so surrounding spaces are allowed but inner spaces are not.
        if (property is { Object: null, Error: null }
            && property.Value?.ToString()?.Trim() is var value)
        {
            if (string.IsNullOrEmpty(value) || value.Any(char.IsWhiteSpace))
            {
                property.Error = ErrorType.IdMustBeValidUri;
            }
            else if (!HasScheme(value))
            {
                property.Error = ErrorType.UrlShouldBeAbsolute;
            }
            else if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                property.Error = ErrorType.IdMustBeValidUri;
            }
        }
    }

    /// <summary>
    /// True when the value opens with a plausible "scheme:" — an ASCII
    /// letter, then letters, digits, '+', '-' or '.', then ':'.
    /// </summary>
    private static bool HasScheme(string value)
    {
        var length = value.IndexOfAny(new[] { ':', '/', '?', '#' });
        if (length < 1 || value[length] != ':' || !char.IsAsciiLetter(value[0]))
        {
            return false;
        }

        foreach (var c in value.AsSpan(1, length - 1))
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The signature matches the rule callback delegate, so this can be passed as the validate
    /// argument of Required or Recommended. Null values are not checked.
    /// </summary>
    protected static void ValidateWebUrl(GoogleStructuredDataValidator _, StructuredDataObject __, StructuredDataProperty property)
    {
        if (property.Value != null)
        {
            CheckWebUrl(property);
        }
    }

    protected static void PriceRange(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        var value = property.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(value))
        {
            property.Error = ErrorType.FieldMissingValue;
        }
        else if (value.Length >= 100)
        {
            property.Error = ErrorType.PriceRangeGreaterThen100Characters;
        }
    }
}
