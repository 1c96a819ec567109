/*
 * Row shape pairing a UrlResource Id with a nullable canonical indexable status and a
 * canonical-loop flag.
 */
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

public sealed class UrlResourceCanonicalIndexStatusItem
{
    public long Id { get; set; }
    public IndexableStatus? CanonicalIndexableStatus { get; set; }
    public bool? CanonicalLoop { get; set; }
}
