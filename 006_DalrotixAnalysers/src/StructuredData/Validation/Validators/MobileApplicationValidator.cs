/*
 * Validates MobileApplication markup through SoftwareApplicationValidator under that type name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class MobileApplicationValidator() : SoftwareApplicationValidator("MobileApplication")
{
}
