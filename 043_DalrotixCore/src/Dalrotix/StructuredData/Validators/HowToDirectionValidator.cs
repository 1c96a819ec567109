/*
 * Reuses HowToTipValidator's rule, a required text property, under the HowToDirection name.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class HowToDirectionValidator : HowToTipValidator
    {
        public HowToDirectionValidator() : base("HowToDirection")
        {
        }
    }
}
