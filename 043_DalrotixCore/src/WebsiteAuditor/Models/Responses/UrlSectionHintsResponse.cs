/*
 * Splits section hints into passed and failed lists, which both start empty; the Passed and Failed
 * counts are set by callers and are not computed from the lists.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public sealed class UrlSectionHintsResponse
{
    public List<SectionHint> PassedSectionHints { get; set; }

    public List<SectionHint> FailedSectionHints { get; set; }

    public int Failed { get; set; }
    public int Passed { get; set; }

    public UrlSectionHintsResponse()
    {
        PassedSectionHints = new List<SectionHint>();
        FailedSectionHints = new List<SectionHint>();
    }

}
