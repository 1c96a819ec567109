/*
 * Reuses SoftwareApplicationValidator's rules under the MobileApplication type name, adding none
 * of its own.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class MobileApplicationValidator : SoftwareApplicationValidator
    {
        public MobileApplicationValidator() : base("MobileApplication")
        {
        }
    }
}
