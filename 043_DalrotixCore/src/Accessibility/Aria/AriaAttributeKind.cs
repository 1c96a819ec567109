/*
 * Marks an ARIA attribute as a property or a state.
 */
namespace Dalrotix.Core.Accessibility.Aria;

public enum AriaAttributeKind
{
    Property = 0,
    State = 1,
}
