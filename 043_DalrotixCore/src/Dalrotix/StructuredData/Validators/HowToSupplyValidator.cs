/*
 * Holds the shared rules for supply-like HowTo items: a required name and a recommended image,
 * plus an empty ValidateObject override that adds no object-level checks.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class HowToSupplyValidator : GoogleStructuredDataValidator
    {
        public HowToSupplyValidator() : this("HowToSupply") { }
        
        /// <summary>
        /// The name-taking constructor lets HowToToolValidator reuse these rules under its own type
        /// name.
        /// </summary>
        public HowToSupplyValidator(string name) : base(name)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "name",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "image",
                Constraint = ValidationConstraint.Recommended,
            });
        }


        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
        }
    }
}
