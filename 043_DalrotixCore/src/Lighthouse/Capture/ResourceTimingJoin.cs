/*
 * Copies browser resource-timing data onto captured network entries that share a URL. Apply
 * indexes the "resource" entries of the window performance list by name, using ordinal comparison.
 * For each captured EntryItem it tries TryFindTiming's three URLs in order, then copies
 * render-blocking status, timing points, decoded body size and, when missing, the protocol.
 * Unmatched entries stay as they were, and nothing happens when either input is null or empty.
 */
using Dalrotix.Core.Chrome;

namespace Dalrotix.Core.Lighthouse.Capture
{
    /// <summary>Joins the page's resource-timing entries onto the captured network entries, correlated by URL.</summary>
    internal static class ResourceTimingJoin
    {
        internal static void Apply(WindowPerformance? windowPerformance, IReadOnlyDictionary<string, EntryItem> entries)
        {
            List<Entry>? resourceEntries = windowPerformance?.Entries;
            if (resourceEntries is null || resourceEntries.Count == 0 || entries is null || entries.Count == 0)
            {
                return;
            }

            var byUrl = new Dictionary<string, Entry>(resourceEntries.Count, StringComparer.Ordinal);
            foreach (Entry resourceEntry in resourceEntries)
            {
                if (resourceEntry is not null && !string.IsNullOrEmpty(resourceEntry.Name) && string.Equals(resourceEntry.EntryType, "resource", StringComparison.Ordinal))
                {
                    // TryAdd keeps the first entry for a repeated URL, so a resource fetched twice
                    // is joined with its earliest timing in list order.
                    byUrl.TryAdd(resourceEntry.Name, resourceEntry);
                }
            }

            if (byUrl.Count == 0)
            {
                return;
            }

            foreach (EntryItem entry in entries.Values)
            {
                if (entry is null || !TryFindTiming(byUrl, entry, out Entry? timing))
                {
                    continue;
                }

                entry.RenderBlockingStatus = string.IsNullOrEmpty(timing.RenderBlockingStatus) ? null : timing.RenderBlockingStatus;
                entry.TimingStartTime = timing.StartTime;
                // A zero request start, response start or decoded body size is stored as null,
                // while StartTime and ResponseEnd are copied even when they are zero.
                entry.TimingRequestStart = timing.RequestStart > 0 ? timing.RequestStart : null;
                entry.TimingResponseStart = timing.ResponseStart > 0 ? timing.ResponseStart : null;
                entry.TimingResponseEnd = timing.ResponseEnd;
                entry.TimingDecodedBodySize = timing.DecodedBodySize > 0 ? (long)timing.DecodedBodySize : null;
                // A protocol already recorded from the network capture is kept, and the timing
                // protocol only fills an empty one.
                if (string.IsNullOrEmpty(entry.Protocol) && !string.IsNullOrEmpty(timing.NextHopProtocol))
                {
                    entry.Protocol = timing.NextHopProtocol;
                }
            }
        }

        private static bool TryFindTiming(Dictionary<string, Entry> byUrl, EntryItem entry, out Entry? timing)
        {
            // Lookup order is the network request URL, then the entry's absolute URI, then the
            // original request URL, and the first hit wins.
            string? capturedUrl = entry.NetworkRequestRecord?.Url;
            if (!string.IsNullOrEmpty(capturedUrl) && byUrl.TryGetValue(capturedUrl, out timing))
            {
                return true;
            }

            string? entryUrl = entry.Uri?.AbsoluteUri;
            if (!string.IsNullOrEmpty(entryUrl) && byUrl.TryGetValue(entryUrl, out timing))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(entry.OriginalRequestUrl) && byUrl.TryGetValue(entry.OriginalRequestUrl, out timing))
            {
                return true;
            }

            timing = null;
            return false;
        }
    }
}
