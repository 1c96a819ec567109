/*
 * Mutable record carrying a row count together with the largest and smallest id values.
 */
namespace Dalrotix.Core.Data
{
    public sealed record IdValues
    {
        public int Count { get; set; }
        public int MaxId { get; set; }
        public int MinId { get; set; }
    }
}
