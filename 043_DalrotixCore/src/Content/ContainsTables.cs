/*
 * Tells whether content has tables and, if so, whether any are nested.
 */
namespace Dalrotix.Core.Content
{
    public enum ContainsTables
    {
        No,
        Yes,
        YesNested
    }
}
