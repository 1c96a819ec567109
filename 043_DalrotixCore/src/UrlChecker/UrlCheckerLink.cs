/*
 * Holds a Link together with two independent flags, Chrome and Html.
 */
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.UrlChecker;

public class UrlCheckerLink
{
    public Link Link { get; set; }

    public bool Chrome { get; set; }

    public bool Html { get; set; }
}
