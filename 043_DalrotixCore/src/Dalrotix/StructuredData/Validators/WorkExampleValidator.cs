/*
 * Registers validation rules for WorkExample. bookFormat, isbn and potentialAction are required,
 * and the remaining properties are recommended. Only the type name is passed to the base
 * constructor.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class WorkExampleValidator : GoogleStructuredDataValidator
    {
        public WorkExampleValidator()
            : base("WorkExample")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "bookFormat", Constraint = ValidationConstraint.Required});
            AddValidatorProperty(new ValidatorProperty { Name = "isbn", Constraint = ValidationConstraint.Required, Validate = ValidateIsbn});
            // potentialAction is expected as a ReadAction object.
            AddValidatorProperty(new ValidatorProperty { Name = "potentialAction", Constraint = ValidationConstraint.Required, Thing = "ReadAction"});
            // The JSON-LD keyword "@id" is registered like an ordinary property name.
            AddValidatorProperty(new ValidatorProperty { Name = "@id", Constraint = ValidationConstraint.Recommended});
            // author is expected as a Person.
            AddValidatorProperty(new ValidatorProperty { Name = "author", Constraint = ValidationConstraint.Recommended, Thing = "Person"});
            AddValidatorProperty(new ValidatorProperty { Name = "bookEdition", Constraint = ValidationConstraint.Recommended});
            AddValidatorProperty(new ValidatorProperty { Name = "datePublished", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "sameAs", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Recommended });
        }
        
        private void ValidateIsbn(StructuredDataObject @object, StructuredDataProperty property)
        {
        }
    }
}
