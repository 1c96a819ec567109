/*
 * Extends IncomingLink with the target's HTTP result, rank and content type for outgoing-link
 * rows.
 */
using Dalrotix.Core.Content;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class OutgoingLink : IncomingLink
{
    public int HttpStatus { get; set; }
    public string HttpStatusDescription { get; set; }
    public string HttpException { get; set; }
    public string OutgoingUrlRank { get; set; }
    public ContentType ContentType { get; set; }

    /// <summary>
    /// Reads "No" only when BookmarkFound is true; null or false both give "Yes".
    /// </summary>
    public string BrokenBookmark =>
        BookmarkFound is not null && BookmarkFound.Value == true
            ? "No"
            : "Yes";
}
