/*
 * Holds what one HeadAnalyser run found. Nullable fields stay null when their check did not run or
 * had nothing to record; e.g. TitleLength stays null for an empty title. Several flags, such as
 * TitleFoundMoreThanOnce and the BaseHref and noscript flags, are only ever set to true, so for
 * them null rather than false means not found.
 */
using System;

namespace Dalrotix.Analysers.Html;

public sealed class HeadAnalyserResults
{
    public string? Error { get; internal set; }
    public string? BaseHref { get; internal set; }

    public string? Title { get;  internal set; }
    public int TitleCount { get; internal set; }
    public int? TitleLength { get;  internal set; }
    public string? TitleSecond { get;  internal set; }
    public bool? TitleFoundMoreThanOnce { get;  internal set; }
    public bool? TitleOutsideOfHead { get; internal set; }

    public string? MetaDescription { get;  internal set; }
    public int MetaDescriptionCount { get; internal set; }
    public int? MetaDescriptionLength { get; internal set; }
    public bool? MetaDescriptionFoundMoreThanOnce { get;  internal set; }
    public bool? MetaDescriptionOutsideOfHead { get; internal set; }

    public bool? OpenGraphTagsOutsideOfHead { get; internal set; }
    public bool? XCardsOutsideOfHead { get; internal set; }

    public bool? ContainsInvalidHeadElements { get; set; }
    /// <summary>
    /// Comma-separated uppercase node names, with IMG first when a noscript image was found, e.g.
    /// "IMG, DIV".
    /// </summary>
    public string? InvalidHeadElements { get; set; }

    public DateTime? PublishedDateTime { get; set; }
    public DateTime? ModifiedDateTime { get; set; }

    public bool? BaseHrefMalformedOrEmpty { get; set; }
    public bool? BaseHrefFoundMoreThanOnce { get; set; }
    public bool? BaseHrefFoundMoreThanOnceAndDiffers { get; set; }

    public bool? HeadElementContainsNoScript { get; set; }
    public bool? HeadElementContainsNoScriptWithImage { get; set; }
}
