/*
 * Adds no rules or checks of its own to the base validator for AlignmentObject.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class AlignmentObjectValidator : GoogleStructuredDataValidator
{
    public AlignmentObjectValidator() : base("AlignmentObject", null, false) { }
}
