/*
 * A PageToCrawl subtype that adds no members beyond a parameterless constructor.
 */
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Crawler;

public class QueuedPageToCrawl : PageToCrawl
{
    public QueuedPageToCrawl() { }
}
