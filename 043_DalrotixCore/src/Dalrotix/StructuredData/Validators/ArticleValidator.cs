/*
 * Defines the Article rules: several properties are required on AMP pages, while elsewhere they
 * are only recommended. The rules are added inside ValidateObject on each call rather than in the
 * constructor, because the set depends on that call's isAmp flag. The publisher rule attaches
 * ValidatePublisher, which checks the nested publisher object for a logo with a url and for a
 * name. Both paths also run the inherited image check when an image property is present.
 */
using Dalrotix.StructuredData;
using Dalrotix.Core.StructuredData;
using System;
using System.Linq;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData.Validators
{
    internal class ArticleValidator : GoogleStructuredDataValidator
    {
        public ArticleValidator()
            : base("Article", true)
        {
        }

        /// <summary>
        /// Lets subtypes such as BlogPosting reuse these rules under their own name.
        /// </summary>
        public ArticleValidator(string name)
            : base(name, true)
        {
        }

        protected override void ValidateObject(StructuredDataObject object_, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {

            // An AMP article must carry author, datePublished, headline, image and publisher, and
            // three more properties are recommended.
            if (isAmp)
            {
                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "author", 
                    Constraint = ValidationConstraint.Required,
                    Thing = "Person|Organization"
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "datePublished",
                    Constraint = ValidationConstraint.Required
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "headline", 
                    Constraint = ValidationConstraint.Required
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "image", 
                    Constraint = ValidationConstraint.Required
                });

                // The publisher also gets its own check through the Validate delegate.
                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "publisher", 
                    Constraint = ValidationConstraint.Required,
                    Thing = "Organization",
                    Validate = this.ValidatePublisher
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "dateModified",
                    Constraint = ValidationConstraint.Recommended
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "description",
                    Constraint = ValidationConstraint.Recommended
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "mainEntityOfPage",
                    Constraint = ValidationConstraint.Recommended
                });
            }
            else
            {
                // Outside AMP only four properties are recommended, and none is required.
                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "dateModified", 
                    Constraint = ValidationConstraint.Recommended
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "datePublished", 
                    Constraint = ValidationConstraint.Recommended
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "headline", 
                    Constraint = ValidationConstraint.Recommended
                });

                this.AddValidatorProperty(new ValidatorProperty()
                {
                    Name = "image", 
                    Constraint = ValidationConstraint.Recommended
                });
            }

            // The name is matched ignoring case under the invariant culture.
            if (object_.Properties.Any(p => p.Name.Equals("image", StringComparison.InvariantCultureIgnoreCase)))
            {
                this.HasMultipleHighResolutionImages(object_);
            }
        }

        /// <summary>
        /// Runs for the publisher property.
        /// </summary>
        private void ValidatePublisher(StructuredDataObject object_, StructuredDataProperty property)
        {
            if (object_.Properties.Any(p => p.Name.Equals("image", StringComparison.InvariantCultureIgnoreCase)))
            {
                this.HasMultipleHighResolutionImages(object_);
            }

            // A publisher given as a plain value rather than a nested object gets no logo or name
            // checks.
            if (property.Object == null)
            {
                return;
            }

            var logo = property.Object.Properties.FirstOrDefault(p => p.Name.Equals("logo", StringComparison.InvariantCultureIgnoreCase));
            // A logo that is missing, or that is not a nested object, is reported as a required
            // logo; a logo object without a url gets a required url.
            if (logo?.Object == null)
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "logo");
            }
            else if (logo.Object.Properties.All(p => !p.Name.Equals("url", StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(logo.Object, ValidationConstraint.Required, "url");
            }

            // A missing name is recorded on the publisher object itself.
            if (property.Object.Properties.All(p => !p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "name");
            }
        }
    }
}
