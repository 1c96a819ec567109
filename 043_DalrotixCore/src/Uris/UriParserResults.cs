/*
 * Collects the URIs found while parsing a page into one overall list plus per-kind lists, and is a
 * poolable object that is leased, filled and then reset for reuse. Add files each parsed URI by
 * its source into a kind list and always into the overall list. Reset hands the pooled link data
 * and every URI in the overall list back to their pools and empties all lists.
 */
using System.Text.Json.Serialization;
using ZLinq;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.Uris;

public sealed class UriParserResults : IPoolable<UriParserResults>
{
    /// <summary>
    /// Pool bookkeeping, kept out of JSON output.
    /// </summary>
    [JsonIgnore]
    public bool IsFirstLease { get; set; }
    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    public HtmlLinks? HtmlLinks { get; set; }

    public IList<ParsedUri> AllUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> AnchorUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> ResourceUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> DirectiveUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> RenderedCanonicalUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> ResponseCanonicalUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> HttpHeaderCanonicalUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> HreflangUris { get; set; } = InitEmptyList();
    public IList<ParsedUri> AmpHtmlUris { get; set; } = InitEmptyList();

    public int Count => AllUris.Count;

    /// <summary>
    /// Canonical, hreflang and AMP sources go both into their own list and into DirectiveUris, so
    /// an HTTP-header canonical ends up in three lists counting AllUris. Sources not named below,
    /// such as root or sitemap entries, reach only AllUris.
    /// </summary>
    public void Add(ParsedUri parsedUri)
    {
        switch (parsedUri.Source)
        {
            case UriSource.ImageTag:
            case UriSource.AMPImageTag:
            case UriSource.AMPAudioTag:
            case UriSource.AMPVideoTag:
            case UriSource.StyleSheet:
            case UriSource.Javascript:
            case UriSource.VideoTag:
            case UriSource.AudioTag:
            case UriSource.PictureTag:
            case UriSource.ImageSrcSet:
                this.ResourceUris.Add(parsedUri);
                break;

            case UriSource.CanonicalLinkResponse:
                this.ResponseCanonicalUris.Add(parsedUri);
                this.DirectiveUris.Add(parsedUri);
                break;

            case UriSource.CanonicalLinkRendered:
                this.RenderedCanonicalUris.Add(parsedUri);
                this.DirectiveUris.Add(parsedUri);
                break;

            case UriSource.CanonicalHTTPHeader:
                this.HttpHeaderCanonicalUris.Add(parsedUri);
                this.DirectiveUris.Add(parsedUri);
                break;

            case UriSource.HreflangLink:
            case UriSource.HreflangHTTPHeader:
                this.HreflangUris.Add(parsedUri);
                this.DirectiveUris.Add(parsedUri);
                break;

            case UriSource.AMP_HTML_Link:
                this.AmpHtmlUris.Add(parsedUri);
                this.DirectiveUris.Add(parsedUri);
                break;

            case UriSource.Anchor:
            case UriSource.AnchorInContent:
                this.AnchorUris.Add(parsedUri);
                break;
        }

        this.AllUris.Add(parsedUri);
    }

    public void Clear()
    {
        Reset();
    }

    public void Reset()
    {
        if (HtmlLinks != null)
        {
            ObjectPoolRegistry.HtmlLinksPool.Return(HtmlLinks);
            HtmlLinks = null;
        }

        // AllUris and ResourceUris share the same ParsedUri instances
        if (this.AllUris != null)
        {
            // Each URI is returned through AllUris alone because Add places every URI there
            // exactly once, while the kind lists hold the same instances; returning them from
            // those lists as well would hand one object back twice.
            foreach (var uri in this.AllUris)
                ObjectPoolRegistry.ParsedUriPool.Return(uri);
        }
        
        this.AllUris?.Clear();
        // A list set to null from outside is replaced by a new empty one, so Add and Count keep
        // working after the object is reused.
        this.AllUris = this.AllUris ?? InitEmptyList();
        
        this.AnchorUris?.Clear();
        this.AnchorUris = this.AnchorUris ?? InitEmptyList();

        this.ResourceUris?.Clear();
        this.ResourceUris = this.ResourceUris ?? InitEmptyList();

        this.DirectiveUris?.Clear();
        this.DirectiveUris = this.DirectiveUris ?? InitEmptyList();

        this.RenderedCanonicalUris?.Clear();
        this.RenderedCanonicalUris = this.RenderedCanonicalUris ?? InitEmptyList();

        this.ResponseCanonicalUris?.Clear();
        this.ResponseCanonicalUris = this.ResponseCanonicalUris ?? InitEmptyList();

        this.HttpHeaderCanonicalUris?.Clear();
        this.HttpHeaderCanonicalUris = this.HttpHeaderCanonicalUris ?? InitEmptyList();

        this.HreflangUris?.Clear();
        this.HreflangUris = this.HreflangUris ?? InitEmptyList();

        this.AmpHtmlUris?.Clear();
        this.AmpHtmlUris = this.AmpHtmlUris ?? InitEmptyList();
    }

    private static List<ParsedUri> InitEmptyList()
    {
        // Each call builds a separate list, so no two instances or properties share storage.
        return Array.Empty<ParsedUri>().ToList();
    }
}
