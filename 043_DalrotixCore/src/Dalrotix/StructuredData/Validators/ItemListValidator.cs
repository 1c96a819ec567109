/*
 * Requires itemListElement with nested type ListItem; the name-taking constructor lets
 * HowToSectionValidator reuse this rule under its own type name.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class ItemListValidator : GoogleStructuredDataValidator
    {
        public ItemListValidator() : this("ItemList") { }

        public ItemListValidator(string name) : base(name)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "itemListElement",
                Constraint = ValidationConstraint.Required,
                Thing = "ListItem",
            });
        }
    }
}
