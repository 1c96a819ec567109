using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Scrapes the Twitter card from a url resource
/// </summary>
public class TwitterCard
{
    /// <summary>
    /// Gets or sets the type of card scraped
    /// </summary>
    public TwitterCardType CardType { get; set; }

    /// <summary>
    /// Gets or sets the creator.
    /// </summary>
    /// <value>
    /// The creator.
    /// </value>
    public string Creator { get; set; }

    /// <summary>
    /// Gets or sets the site.
    /// </summary>
    /// <value>
    /// The site.
    /// </value>
    public string Site { get; set; }

    /// <summary>
    /// Gets or sets the title.
    /// </summary>
    /// <value>
    /// The title.
    /// </value>
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    /// <value>
    /// The description.
    /// </value>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the image.
    /// </summary>
    /// <value>
    /// The image.
    /// </value>
    public string Image { get; set; }
}

/// <summary>
/// Scrapes twitter card tags from the file
/// </summary>
public class TwitterCardScraper
{
    internal TwitterCardScraper()
    { }

    internal static List<TwitterCard> Scrape(IQueryableHtmlDocument document)
    {
        var cards = new List<TwitterCard>();

        if (document == null || document.Length == 0)
        {
            return cards;
        }

        // The trailing i makes the name match case-insensitive, so "Twitter:Card" counts too.
        var cardMetas = document.QuerySelectorAll("head " + "meta[name='twitter:card' i]");

        if (!cardMetas.Any())
        {
            return cards;
        }

        foreach (var meta in cardMetas)
        {
            var cardType = meta.GetAttribute("content");

            if (string.IsNullOrEmpty(cardType))
            {
                continue;
            }

            // Set the card type
            var card = new TwitterCard();
            // The match on the content value is case-sensitive; "Summary" falls through and is
            // dropped.
            switch (cardType)
            {
                case "summary":
                    card.CardType = TwitterCardType.Summary;
                    break;
                case "summary_large_image":
                    card.CardType = TwitterCardType.SummaryWithLargeImage;
                    break;
                case "photo":
                    card.CardType = TwitterCardType.Photo;
                    break;
                case "gallery":
                    card.CardType = TwitterCardType.Gallery;
                    break;
                case "app":
                    card.CardType = TwitterCardType.App;
                    break;
                case "product":
                    card.CardType = TwitterCardType.Product;
                    break;
                case "player":
                    card.CardType = TwitterCardType.Player;
                    break;
            }

            // None is taken to be the default here, so any value not listed above leaves the
            // card out.
            if (card.CardType == TwitterCardType.None)
            {
                continue;
            }

            cards.Add(card);
        }

        // Go back and get the individual tags
        var siteMetas = document.QuerySelectorAll("head " + "meta[name='twitter:site' i]");
        // Tags pair with cards purely by position: the i-th twitter:site goes to the i-th kept
        // card, and any beyond the card count are dropped.
        for (var i = 0; i < siteMetas.Length; i++)
        {
            // A skipped unknown card shifts this pairing, so later tags can land on a different
            // card than the one they followed.
            if (cards.Count >= i + 1)
            {
                cards[i].Site = siteMetas[i].GetAttribute("content");
            }
        }

        var creatorMetas = document.QuerySelectorAll("head " + "meta[name='twitter:creator' i]");
        for (var i = 0; i < creatorMetas.Length; i++)
        {
            if (cards.Count >= i + 1)
            {
                cards[i].Creator = creatorMetas[i].GetAttribute("content");
            }
        }

        var titleMetas = document.QuerySelectorAll("head " + "meta[name='twitter:title' i]");
        for (var i = 0; i < titleMetas.Length; i++)
        {
            if (cards.Count >= i + 1)
            {
                cards[i].Title = titleMetas[i].GetAttribute("content");
            }
        }

        var descMetas = document.QuerySelectorAll("head " + "meta[name='twitter:description' i]");
        for (var i = 0; i < descMetas.Length; i++)
        {
            if (cards.Count >= i + 1)
            {
                cards[i].Description = descMetas[i].GetAttribute("content");
            }
        }

        var imgMetas = document.QuerySelectorAll("head " + "meta[name='twitter:image' i]");
        for (var i = 0; i < imgMetas.Length; i++)
        {
            if (cards.Count >= i + 1)
            {
                cards[i].Image = imgMetas[i].GetAttribute("content");
            }
        }

        return cards;
    }

    /// <summary>Every twitter:* tag a page carries, in one pass.</summary>
    /// <remarks>
    /// Records the first value and the count of each named tag, whether any twitter:* tag carries
    /// content, and whether any is written with the property attribute.
    /// </remarks>
    internal static TwitterCardTags ScrapeTags(IQueryableHtmlDocument document)
    {
        var tags = new TwitterCardTags();
        if (document == null || document.Length == 0)
        {
            return tags;
        }

        (tags.Card, tags.Cards) = First(document, "card");
        (tags.Site, tags.Sites) = First(document, "site");
        (tags.Creator, tags.Creators) = First(document, "creator");
        (tags.Title, tags.Titles) = First(document, "title");
        (tags.Description, tags.Descriptions) = First(document, "description");
        (tags.Image, tags.Images) = First(document, "image");

        // The loop stops at the first tag with content, since one is enough to set the flag.
        foreach (var meta in document.QuerySelectorAll("head " + "meta[name^='twitter:' i]"))
        {
            if (!string.IsNullOrWhiteSpace(meta.GetAttribute("content")))
            {
                tags.AnyContent = true;
                break;
            }
        }

        // Tags written with the property attribute rather than the name attribute are noted, and
        // their content counts as well.
        var properties = document.QuerySelectorAll("head " + "meta[property^='twitter:' i]");
        // Counted before any content check, so an empty property-style tag still sets
        // UsesProperty.
        tags.UsesProperty = properties.Length > 0;

        foreach (var meta in properties)
        {
            if (!string.IsNullOrWhiteSpace(meta.GetAttribute("content")))
            {
                tags.AnyContent = true;
                break;
            }
        }

        return tags;
    }

    /// <summary>
    /// Returns the count alongside the first value so duplicated tags can be spotted without a
    /// second query.
    /// </summary>
    private static (string? Value, int Count) First(IQueryableHtmlDocument document, string tag)
    {
        var nodes = document.QuerySelectorAll("head " + $"meta[name='twitter:{tag}' i]");
        // Where there are no nodes the value is null and the count 0; a tag present without
        // content gives whatever GetAttribute returns, with a count of 1 or more.
        return (nodes.Length > 0 ? nodes[0].GetAttribute("content") : null, nodes.Length);
    }
}

/// <summary>
/// What one scrape found on a page's twitter tags.
/// </summary>
/// <remarks>
/// The content values are the first of each, in the order scraped, and the counts are how many
/// there were.
/// </remarks>
public sealed class TwitterCardTags
{
    public string? Card { get; set; }

    public string? Site { get; set; }

    public string? Creator { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? Image { get; set; }

    public int Cards { get; set; }

    public int Sites { get; set; }

    public int Creators { get; set; }

    public int Titles { get; set; }

    public int Descriptions { get; set; }

    public int Images { get; set; }

    /// <summary>Whether any twitter:* tag at all carries content, whatever its name or attribute.</summary>
    public bool AnyContent { get; set; }

    /// <summary>Whether any twitter:* tag is written with the property attribute rather than the name attribute.</summary>
    public bool UsesProperty { get; set; }
}
