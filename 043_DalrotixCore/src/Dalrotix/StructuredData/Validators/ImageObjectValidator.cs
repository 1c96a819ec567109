/*
 * Checks ImageObject markup for a usable address, with a separate path for images used as a logo.
 * A logo image is marked as its own Logo feature and needs a url on itself or on a nested object;
 * any other image needs url or contentUrl.
 */
using Dalrotix.Common.Extensions;
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class ImageObjectValidator : GoogleStructuredDataValidator
    {
        public ImageObjectValidator() : base("ImageObject")
        {
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // The logo path runs only when this image was reached through a property named logo
            // and the parent is not already the Logo feature; otherwise the url or contentUrl
            // check below applies.
            if(property != null && property.Name.Equals("logo", System.StringComparison.InvariantCultureIgnoreCase))
            {
                if(parentObject.GoogleSearchFeature.IsNullOrEmpty() || parentObject.GoogleSearchFeature != "Logo")
                {
                    @object.GoogleSearchFeature = "Logo";
                    @object.IsGoogleFeature = true;

                    if (@object.Properties.Any(p => p.Name.Equals("url", System.StringComparison.OrdinalIgnoreCase))) return;

                    foreach(var typeProperty in @object.Properties.Where(p => p.Object != null))
                    {
                        if(typeProperty.Object.Properties.Any(p => p.Name.Equals("url", System.StringComparison.OrdinalIgnoreCase)))
                        {
                            return;
                        }
                    }
                    
                    // Example: a logo image with only contentUrl and no nested objects reaches
                    // here and gets url required, since contentUrl does not satisfy the logo path.
                    AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "url");
                    return;
                }
            }

            var url = @object.Properties.FirstOrDefault(p => p.Name.Equals("url", System.StringComparison.InvariantCultureIgnoreCase));


            if (url == null)
            {
                var contentUrl = @object.Properties.FirstOrDefault(p => p.Name.Equals("contentUrl", System.StringComparison.InvariantCultureIgnoreCase));

                if(contentUrl == null)
                {
                    AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "contentUrl");
                }
            }
        }
    }
}
