using System.Collections.Generic;
using Dalrotix.Core.Chrome.Cdp;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// What the page's navigation fetched: one network record per request, the document's first.
    /// </summary>
    public class NavigationResponse
    {
        public List<NetworkRequestRecord> Timings { get; set; } = new List<NetworkRequestRecord>();
    }
}
