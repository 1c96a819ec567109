/*
 * Validates SearchAction entities for the sitelinks search box. It flags a typed parent that is
 * not a WebSite and marks the object as a Google search feature once query-input or target
 * appears. It requires both of those properties, and any present one has its earlier error
 * cleared.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    class SearchActionValidator : GoogleStructuredDataValidator
    {
        public SearchActionValidator() : base("SearchAction")
        {
            // https://developers.google.com/search/docs/data-types/sitelinks-searchbox
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // No parent, or a parent without TypeSubTypes, skips the WebSite check; when it fails,
            // the error goes on the parent's type, not on this object.
            if (parentObject?.TypeSubTypes != null)
            {
                if (!parentObject.TypeSubTypes.Contains("WebSite"))
                {
                    parentObject.AddTypeError(ErrorType.NotInsideWebsiteEntity);
                }
            }

            var queryInput = @object.Properties.FirstOrDefault(p => p.Name.Equals("query-input", StringComparison.InvariantCultureIgnoreCase));
            var target = @object.Properties.FirstOrDefault(p => p.Name.Equals("target", StringComparison.InvariantCultureIgnoreCase));

            // Either property alone is enough to mark the object as the Sitelinks Search Box
            // feature.
            if (queryInput != null || target != null)
            {
                @object.GoogleSearchFeature = "Sitelinks Search Box";
                @object.IsGoogleFeature = true;
            }

            //Validate query-input
            if (queryInput == null)
            {
                this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "query-input");
            }
            else
            {
                // Any error set on query-input before this point is cleared, so its presence alone
                // counts as valid; target is treated the same way below.
                queryInput.Error = null;
            }

            //Validate target
            if (target == null)
            {
                this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "target");
            }
            else
            {
                target.Error = null;
            }
        }
    }
}
