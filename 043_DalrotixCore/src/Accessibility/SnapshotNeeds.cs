/*
 * Combinable bit flags, one bit each, naming what a snapshot needs.
 */
namespace Dalrotix.Core.Accessibility;

[Flags]
internal enum SnapshotNeeds
{
    None = 0,
    Rects = 1,
    PaintOrder = 2,
    Colours = 4,
    Bounds = 8,
}
