/*
 * The value type of each ARIA attribute, read from JSON as a name.
 */
namespace Dalrotix.Core.Accessibility.Aria;

public enum AriaValueType
{
    TrueFalse = 0,
    TrueFalseUndefined = 1,
    Tristate = 2,
    IdReference = 3,
    IdReferenceList = 4,
    Integer = 5,
    Number = 6,
    String = 7,
    Token = 8,
    TokenList = 9,
}
