/*
 * How much ARIA an element rule allows; defaults to GlobalAndRole.
 */
namespace Dalrotix.Core.Accessibility.Aria;

public enum HtmlAriaAllowance
{
    GlobalAndRole = 0,
    Global = 1,
    HiddenOnly = 2,
    None = 3,
}
