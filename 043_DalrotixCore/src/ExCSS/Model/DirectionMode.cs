/*
 * Lists two text directions: left-to-right and right-to-left.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    public enum DirectionMode
    {
        LeftToRight,
        RightToLeft
    }
}
