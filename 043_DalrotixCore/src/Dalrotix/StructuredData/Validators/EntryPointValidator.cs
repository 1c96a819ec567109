/*
 * Validates EntryPoint structured-data objects. A urlTemplate is registered as required. When no
 * actionPlatform value is given, the urlTemplate must be an absolute http or https URI, or else
 * actionPlatform is flagged as required.
 */
using System;
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class EntryPointValidator : GoogleStructuredDataValidator
    {
        public EntryPointValidator() 
            : base("EntryPoint")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "urlTemplate", Constraint = ValidationConstraint.Required });         
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            var urlTemplate = @object.Properties.FirstOrDefault(p => p.Name.Equals("urlTemplate", StringComparison.InvariantCultureIgnoreCase));
            var actionPlatform = @object.Properties.FirstOrDefault(p => p.Name.Equals("actionPlatform", StringComparison.InvariantCultureIgnoreCase));
            // True when actionPlatform is absent or its value is null; when actionPlatform has a
            // value, none of the checks below flag anything.
            bool actionPlatformExists = actionPlatform == null || actionPlatform.Value == null;
            
            if (urlTemplate == null && actionPlatformExists)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required,"actionPlatform");
                return;

            }
            // urlTemplate is non-null here whenever the body runs, because the null case without
            // actionPlatform already returned above. For example, "/search?q={q}" is not absolute
            // and fails.
            if (!Uri.TryCreate(urlTemplate?.Value?.ToString() ?? string.Empty, UriKind.Absolute, out Uri validatedUri) && actionPlatformExists)
            {
                urlTemplate.Error = ErrorType.IdMustBeValidUri;
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "actionPlatform");
                return;
            }

            if (actionPlatformExists && !validatedUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !validatedUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "actionPlatform");
            }
        }
    }
}
