/*
 * Holds the links parsed from one page along with counts of anchor issues, and implements
 * IPoolable so an instance can be leased, reused and reset. TotalLinks is read from Links rather
 * than stored, so it always matches the list. Reset empties Links in place and zeroes every
 * counter but leaves the lease flags alone. Clear only delegates to Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class HtmlLinks : IPoolable<HtmlLinks>
{
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    public int TotalLinks => Links.Count;

    public IList<Link> Links { get; set; }
     
    public int AnchorsWithUrlInOnclickAttribute { get; set; }

    public int AnchorsWithMalformedHref { get; set; }

    public int AnchorsWithNoText { get; set; }

    public int AnchorsWithNonDescriptiveText { get; set; }

    public int ImageAnchorsWithNoAltText { get; set; }

    public int AnchorsWithEmptyHref { get; set; }

    public int AnchorsWithLocalHost { get; set; }

    public int AnchorsWithLocalFile { get; set; }

    public int AnchorsWithLeadingOrTrailingWhitespaceCharacters { get; set; }

    public int AnchorsWithUsernameAndPasswordInUrl { get; set; }

    public int AnchorsPointToNoHttpProtocol { get; set; }

    public int AnchorsWithBookmarks { get; set; }

    public int BrokenBookmarks { get; set; }

    public int VulnerableLinks { get; set; }

    public HtmlLinks()
    {
        // ToList gives an empty but growable List, so links can be added and Reset can clear it.
        Links = Array.Empty<Link>().ToList();
    }
     
    public void Clear() => Reset();

    public void Reset()
    {
        // The null check is there because Links has a public setter and may have been set to null.
        // Clearing in place keeps the list's capacity for the next lease.
        Links?.Clear();
        AnchorsWithUrlInOnclickAttribute = 0;
        AnchorsWithMalformedHref = 0;
        AnchorsWithNoText = 0;
        AnchorsWithNonDescriptiveText = 0;
        ImageAnchorsWithNoAltText = 0;
        AnchorsWithEmptyHref = 0;
        AnchorsWithLocalHost = 0;
        AnchorsWithLocalFile = 0;
        AnchorsWithLeadingOrTrailingWhitespaceCharacters = 0;
        AnchorsWithUsernameAndPasswordInUrl = 0;
        AnchorsPointToNoHttpProtocol = 0;
        AnchorsWithBookmarks = 0;
        BrokenBookmarks = 0;
        VulnerableLinks = 0;
    }
}
