/*
 * Holds request headers in a dictionary whose key lookups ignore case, built as a copy of the
 * headers passed in.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Http
{
    public class ChromeHttpRequestWrapper : IHttpRequestWrapper
    {
        public Dictionary<string, string> Headers { get; set; }

        public ChromeHttpRequestWrapper(IDictionary<string, string> headers)
        {
            Headers = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }
    }
}
