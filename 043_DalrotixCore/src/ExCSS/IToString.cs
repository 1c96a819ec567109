/*
 * Lets a type render itself as text, optionally formatted and indented.
 */
namespace Dalrotix.Core.ExCSS
{
    public interface IToString
    {
        string ToString(bool friendlyFormat, int indentation = 0);
    }
}
