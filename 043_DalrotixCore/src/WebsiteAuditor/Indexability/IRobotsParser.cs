/*
 * Answers robots rules by user agent and path: whether a path is allowed or indexable, with the
 * out overloads naming the deciding rule, plus crawl delay as a long and path removal.
 */
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Http;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal interface IRobotsParser
    {
        bool IsPathAllowed(string userAgent, string path);
        bool IsPathAllowed(string userAgent, string path, out string rule);
        bool IsPathIndexable(string userAgent, string path, out string rule);
        long CrawlDelay(string userAgent);
        void RemovePath(string path);
    }
}
