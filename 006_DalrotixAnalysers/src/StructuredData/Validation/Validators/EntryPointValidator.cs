using Dalrotix.HtmlParser.Resources;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class EntryPointValidator : GoogleStructuredDataValidator
{
    public EntryPointValidator() : base(TypeRules, "EntryPoint") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "urlTemplate", Constraint = ValidationConstraint.Required }
    ];
    
    
    /// <summary>
    /// This overrides the base validator's ValidateObject, so the base validator calls it.
    /// </summary>
    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        var urlTemplateProperty = @object.FindProperty("urlTemplate", StringComparison.OrdinalIgnoreCase);
        var actionPlatform = @object.FindProperty("actionPlatform", StringComparison.OrdinalIgnoreCase);

        // Despite its name, this is true when actionPlatform is absent or has no value.
        var hasActionPlatform = actionPlatform is null || actionPlatform.Value is null;
        
        //EntryPoint object must have either a urlTemplate or actionPlatform property specified.
        if (urlTemplateProperty is null && hasActionPlatform)
        {
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "actionPlatform");
            return;
        }

        // An absent urlTemplate becomes an empty string, which never parses as absolute.
        var isValidUri = Uri.TryCreate(urlTemplateProperty?.Value?.ToString() ?? string.Empty,
            UriKind.Absolute, out Uri? url);
        //This could be treated as a Uri parsing error (see UrlParser),
        //specifically no scheme defined, which may look like the first character isn't a protocol,
        //and the rest parsed accordingly, but it's better to report it as that'll be an issue for the schema resource too.
        if (!isValidUri && hasActionPlatform)
        {
            urlTemplateProperty!.Error = ErrorType.IdMustBeValidUri;
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "actionPlatform");
            return;
        }
        
        // A urlTemplate with a scheme other than http or https needs an actionPlatform.
        if (hasActionPlatform && (!url!.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !url!.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
        {
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "actionPlatform");
        }

    }
}
