/*
 * Sets the rules for Quiz objects. hasPart is required and tagged Question, educationalAlignment
 * is recommended and tagged AlignmentObject, and three plain properties are recommended.
 * ValidateObject then adds a name rule that depends on where the quiz's topic is given: the about
 * object if it has one, otherwise hasPart.
 */
using System;
using System.Linq;
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class QuizValidator : GoogleStructuredDataValidator
    {
        public QuizValidator() : base("Quiz")
        {
            AddValidatorProperty(new ValidatorProperty
            {
                Name = "hasPart",
                Constraint = ValidationConstraint.Required,
                Thing = "Question"
            });
            AddValidatorProperty(new ValidatorProperty
            {
                Name = "educationalAlignment",
                Constraint = ValidationConstraint.Recommended,
                Thing = "AlignmentObject"
            });

            AddRecommendedValidatorProperty("educationalLevel");
            AddRecommendedValidatorProperty("name");
            AddRecommendedValidatorProperty("typicalAgeRange");
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            var about = @object.Properties.FirstOrDefault(p => p.Name.Equals("about", StringComparison.InvariantCultureIgnoreCase));
            if (about == null || about.Object == null)
            {
                // Without an about object, name becomes a required validator property when hasPart
                // is missing, has no Object, or its first object lacks a name. When hasPart's
                // object does have a name, nothing is added.
                var hasPart = @object.Properties.FirstOrDefault(p => p.Name.Equals("hasPart", StringComparison.InvariantCultureIgnoreCase));
                if (hasPart != null && hasPart.Object != null)
                {
                    var hasPartName = hasPart.Object.Properties.FirstOrDefault(p => p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));
                    if (hasPartName == null)
                    {
                        AddRequiredValidatorProperty("name");
                    }
                }
                else
                {
                    AddRequiredValidatorProperty("name");
                }
            }
            else
            {
                var aboutName = about.Object.Properties.FirstOrDefault(p =>
                    p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));
                if (aboutName == null)
                {
                    // With an about object, a missing name is recorded directly in about's
                    // MissingProperties as a RequiredProperty error. The new property is
                    // constructed with the quiz as its argument, and the gap shows under about
                    // rather than under the quiz.
                    about.Object.MissingProperties.Add(new StructuredDataProperty(@object)
                    {
                        Name = "name",
                        Error = ErrorType.RequiredProperty
                    });
                }
            }
        }
    }
}
