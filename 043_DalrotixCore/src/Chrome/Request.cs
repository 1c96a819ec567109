using System.Collections.Generic;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// A request the page sent, by its DevTools request id; a redirect flags it and replaces its headers.
    /// </summary>
    public class Request
    {
        public string RequestId { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public bool IsRedirect { get; set; }
    }
}
