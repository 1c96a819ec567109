/*
 * Declares PageTimings as an empty class with no fields, properties or methods.
 */
using System.Net.NetworkInformation;
using Rebex.Net;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;

namespace Dalrotix.Core.Crawler
{
    class PageTimings
    {
    }
}
