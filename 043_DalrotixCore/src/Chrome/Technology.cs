/*
 * Immutable record for one detected technology, filled from JSON by property name.
 */
namespace Dalrotix.Core.Chrome;

public record Technology(
    string Name,
    string Confidence,
    string Version,
    string Icon,
    string Website,
    int[] Categories);
