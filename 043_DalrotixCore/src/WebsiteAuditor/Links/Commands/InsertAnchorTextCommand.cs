/*
 * Rebuilds the AnchorText summary table from the Link table. It empties the table, then inserts
 * one row per anchor text and internal/external pair, with link counts broken down by location and
 * link attributes. It then adds indexes for lookups. Progress goes out through SendMessage in four
 * steps, and the last step is sent only after the indexes exist.
 */
using System.Threading;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public class InsertAnchorTextCommand : ProcessDatabaseCommand
{
    public InsertAnchorTextCommand(long websiteAuditCrawlId, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        SendMessage("Analyzing Anchor Text", 1, 4);
        // Clearing first means a rerun replaces the previous summary instead of adding duplicate
        // groups.
        Execute(databaseSession, "DELETE FROM [AnchorText]");

        SendMessage("Analyzing Anchor Text", 2, 4);
        // Internal links that point back to their own page (HrefHash equals ParentUrlHash) are
        // dropped, while every external link is kept. Each COUNT over a CASE counts only rows
        // where the CASE yields 1, because COUNT skips NULL. For example, two rows with the same
        // text at Location 0 and 1 give Links 2, ContentLinks 1 and HeaderLinks 1. Sponsored and
        // UGC counts include external links only.
        Execute(databaseSession, @"INSERT INTO [AnchorText] (Text, IsInternal, Words, NonDescriptiveText, Links, UniqueLinks, LinkingUrls, TargetUrls, ContentLinks, HeaderLinks, FooterLinks, NavigationLinks, ImageLinks, NofollowLinks, SponsoredLinks, UgcLinks)
                    SELECT AnchorText,
                    IsInternal,
                    Words,
                    NonDescriptiveText,
                    COUNT(0),
                    COUNT(DISTINCT HtmlNodeUrlTextHash),
                    COUNT(DISTINCT ParentUrlHash),
                    COUNT(DISTINCT HrefHash),
                    COUNT(CASE WHEN Location = 0 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN Location = 1 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN Location = 2 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN Location = 3 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN IsImage = 1 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN IsNofollow = 1 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN IsInternal = 0 AND IsSponsored = 1 THEN 1 ELSE NULL END),
                    COUNT(CASE WHEN IsInternal = 0 AND IsUgc = 1 THEN 1 ELSE NULL END)
                    FROM Link
                    WHERE (IsInternal = 1 AND HrefHash <> ParentUrlHash) OR IsInternal = 0
                    GROUP BY AnchorText, IsInternal");

        SendMessage("Analyzing Anchor Text", 3, 4);
        // IF NOT EXISTS lets repeated runs pass over indexes that are already there instead of
        // failing.
        Execute(databaseSession, "CREATE INDEX IF NOT EXISTS index_Link_AnchorText_Text on AnchorText(Text);");
        Execute(databaseSession, "CREATE INDEX IF NOT EXISTS index_Link_AnchorText_IsInternal_Words on AnchorText(IsInternal, Words, Links);");
        SendMessage("Analyzing Anchor Text", 4, 4);
    }
}
