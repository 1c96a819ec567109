/*
 * Reuses ItemListValidator's required itemListElement rule, typed ListItem, under the HowToSection
 * name.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class HowToSectionValidator : ItemListValidator
    {
        public HowToSectionValidator() : base("HowToSection") { }
    }
}
