/*
 * Reuses HowToSupplyValidator's rules, a required name and a recommended image, under the
 * HowToTool name.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class HowToToolValidator : HowToSupplyValidator
    {
        public HowToToolValidator() : base("HowToTool") { }
    }
}
