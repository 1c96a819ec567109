/*
 * Lists the ways in which two CSS selectors can be joined.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    public enum Combinator
    {
        Child,
        Descendent,
        AdjacentSibling,
        Sibling,
        Namespace
    }
}
