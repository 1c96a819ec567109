using System.Collections.Generic;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// The page's window.performance read back as JSON: { total, entries }, entries being its
    /// resource-timing entries, with the first-paint time when that was asked for.
    /// </summary>
    public class WindowPerformance
    {
        public List<Entry> Entries { get; set; } = new List<Entry>();

        /// <summary>True when the first paint was asked for, so a null FirstPaint means it was lost.</summary>
        public bool FirstPaintSought { get; set; }

        /// <summary>The "first-paint" entry's start time in ms, null when the page reported none.</summary>
        public double? FirstPaint { get; set; }
    }

    /// <summary>A PerformanceResourceTiming entry.</summary>
    public class Entry
    {
        public string Name { get; set; }

        public string EntryType { get; set; }

        public string RenderBlockingStatus { get; set; }

        public double StartTime { get; set; }

        public double RequestStart { get; set; }

        public double ResponseStart { get; set; }

        public double ResponseEnd { get; set; }

        public double DecodedBodySize { get; set; }

        public string NextHopProtocol { get; set; }
    }
}
