/*
 * Three-way indexability filter, with None as the zero default.
 */
namespace Dalrotix.Core.Hints.Validation
{
    public enum IndexableVariant
    {
        None,
        Indexable,
        NotIndexable,
    }
}
