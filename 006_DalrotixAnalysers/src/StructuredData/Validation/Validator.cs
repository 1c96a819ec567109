/*
 * Runs validation over a page's top-level structured-data objects and then fills in the
 * per-property details and error totals. Each object first goes through schema model validation.
 * Objects whose type contains ':' stop there; the others are tried against every matching Google
 * validator for their types, sub-types and nested objects. A failure in one object is logged,
 * subject to throttling, and the loop moves on to the next object.
 */
using Serilog;
using Dalrotix.Analysers.StructuredData.Validation.Validators;
using Dalrotix.Common.Logging;

namespace Dalrotix.Analysers.StructuredData.Validation;

public sealed class Validator
{
    internal const string ValidationFailedTemplate = "Schema validation failed for {Url}";
    private readonly ILogger _logger;
    private readonly ValidatorSettings _settings;
    private readonly RepeatedEventLog _repeatedEvents;

    public Validator(ILogger logger, ValidatorSettings settings)
    {
        _logger = logger.ForContext(GetType());
        _settings = settings;
        // Without a repeated-event log in settings, the no-op log is used, so the catch block
        // never has to check for null.
        _repeatedEvents = settings.RepeatedEvents ?? RepeatedEventLog.None;
    }

    public Validator(ILogger logger) : this(logger, new ValidatorSettings()) { }

    public void Validate(List<StructuredDataObject> objects, bool isAmp)
    {
        var validator = new SchemaDataModelValidator();
        foreach (var obj in objects)
        {
            try
            {
                validator.Validate(obj);
                // Types containing ':' get only the schema model check, with no Google validation
                // and no totals.
                if (!string.IsNullOrEmpty(obj.SchemaType) && obj.SchemaType.IndexOf(':') > -1)
                {
                    continue;
                }

                ValidateGoogleSchema(obj, null, isAmp, null);
                Calculate(obj, obj.GoogleSearchFeature);
            }
            catch (Exception ex)
            {
                // Repeated identical failures are logged only when the repeated-event log allows
                // it, which keeps one broken template from flooding the log.
                if (_repeatedEvents.ShouldLog(_logger, ValidationFailedTemplate, ex))
                {
                    _logger.Warning(ex, ValidationFailedTemplate, _settings.Uri?.AbsoluteUri);
                }
            }
        }
    }

    private void ValidateGoogleSchema(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
    {
        // Recursion stops at objects that a factory validator has already completed.
        if (@object == null || @object.IsValidated)
        {
            return;
        }

        // the object's own type first
        if (!string.IsNullOrEmpty(@object.SchemaType))
        {
            GoogleStructuredDataFactory.GetValidator(@object.SchemaType)?.Validate(_logger, _settings, isAmp, @object, parentObject, property);
        }

        // then each declared sub-type
        var subTypes = @object.SchemaTypeSubTypesOrNull;
        // Each stage runs only while no earlier validator has marked the object validated.
        if (!@object.IsValidated && subTypes != null)
        {
            foreach (var subType in subTypes.Keys)
            {
                var types = subTypes[subType];
                if (types != null && types.Count > 0)
                {
                    GoogleStructuredDataFactory.GetValidator(types)?.Validate(_logger, _settings, isAmp, @object, parentObject, property);
                }
                else
                {
                    GoogleStructuredDataFactory.GetValidator(subType)?.Validate(_logger, _settings, isAmp, @object, parentObject, property);
                }
            }
        }

        // then each remaining type not already covered above
        var types2 = @object.SchemaTypesOrNull;
        if (!@object.IsValidated && types2 != null)
        {
            foreach (var type in types2)
            {
                // Types already tried as the main type or as a sub-type key are skipped here.
                if ((string.IsNullOrEmpty(@object.SchemaType) || !@object.SchemaType.Equals(type, StringComparison.Ordinal)) && @object.SchemaTypeSubTypesOrNull?.ContainsKey(type) != true)
                {
                    GoogleStructuredDataFactory.GetValidator(type)?.Validate(_logger, _settings, isAmp, @object, parentObject, property);
                }
            }
        }

        if (!@object.IsValidated)
        {
            // The paywall check still runs when no type validator completed the object.
            PaywalledContentValidator.ValidateIfPaywalled(_logger, _settings, isAmp, @object, parentObject, property);
        }

        foreach (var p in @object.Properties)
        {
            if (p.Object != null && !p.Object.IsValidated)
            {
                // Nested objects are visited depth-first, with this object as their parent.
                ValidateGoogleSchema(p.Object, @object, isAmp, p);
            }
        }
    }

    /// <summary>
    /// Moves missing properties into the property list, stamps each property
    /// with the page and google feature details, tallies errors and warnings
    /// and rolls the totals up into the parent.
    /// </summary>
    private void Calculate(StructuredDataObject @object, string googleDataType, StructuredDataObject parentObject = null)
    {
        var missing = @object.MissingPropertiesOrNull;
        if (missing != null && missing.Count > 0)
        {
            // Missing entries become ordinary properties, so the tallies below count them too.
            @object.Properties.AddRange(missing);
            missing.Clear();
        }

        foreach (var property in @object.Properties)
        {
            property.UrlHash = _settings.UrlHash;
            property.TemplateNumber = _settings.TemplateNumber;
            property.SchemaType = @object.SchemaType;
            property.Format = @object.Format;
            property.GoogleSearchFeature = googleDataType;

            if (property.Error.HasValue)
            {
                var code = (int)property.Error.Value;
                // Error codes are split into bands: up to 200 is a schema error, 201–300 a Google
                // error, and anything above is a warning. For example, code 250 adds to
                // GoogleValidationErrors.
                if (code <= 200)
                {
                    @object.SchemaValidationErrors++;
                }
                else if (code <= 300)
                {
                    @object.GoogleValidationErrors++;
                }
                else
                {
                    @object.GoogleValidationWarnings++;
                }
            }

            if (property.Object != null)
            {
                // A nested object with its own feature name passes that name down; otherwise it
                // inherits the enclosing one.
                if (string.IsNullOrEmpty(property.Object.GoogleSearchFeature))
                {
                    Calculate(property.Object, googleDataType, @object);
                }
                else
                {
                    Calculate(property.Object, property.Object.GoogleSearchFeature, @object);
                }
            }
        }

        if (parentObject == null)
        {
            return;
        }
        if (@object.IsGoogleFeature)
        {
            parentObject.GoogleFeatures++;
        }
        // The +1 counts the child object itself, so a child with two entities of its own adds 3 to
        // its parent.
        parentObject.SchemaEntities += @object.SchemaEntities + 1;
        parentObject.GoogleFeatures += @object.GoogleFeatures;
        parentObject.GoogleValidationErrors += @object.GoogleValidationErrors;
        parentObject.GoogleValidationWarnings += @object.GoogleValidationWarnings;
    }
}
