/*
 * Gathers the distinct URL paths of UrlResource rows whose UrlType is 0 or 3 into a set, then
 * walks that set to derive each path's parent by removing its last segment. Build must call
 * AddCollectedUrlPaths before FillInBlanks, because FillInBlanks enumerates the set that the first
 * call creates.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalrotix.Core.WebsiteAuditor.SiteStructure.Queries;

namespace Dalrotix.Core.WebsiteAuditor.SiteStructure;

public class UrlTreeViewBuilder
{
    /// <summary>
    /// Null until AddCollectedUrlPaths runs. The HashSet gives constant-time Contains checks for
    /// the parent lookups.
    /// </summary>
    private HashSet<string> _urlPaths;
    private readonly IProcessDatabaseSession _processDatabaseSession;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    public UrlTreeViewBuilder(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl)
    {
        _processDatabaseSession = processDatabaseSession;
        _websiteAuditCrawl = websiteAuditCrawl;
    }

    public void Build()
    {
        AddCollectedUrlPaths();
        FillInBlanks();
    }

    private void FillInBlanks()
    {
        foreach (var urlPath in _urlPaths)
        {
            // A root path such as "/" splits into no segments and is skipped, since it has no
            // parent.
            var urlPathSegments = urlPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (urlPathSegments.Length == 0)
            {
                continue;
            }

            var urlPathSegment = urlPathSegments[urlPathSegments.Length - 1];

            // Replace removes every occurrence of the last segment's text, so "/docs/guide"
            // becomes "/docs/".
            var urlPathParent = urlPath.Replace(urlPathSegment, string.Empty);
            if (!_urlPaths.Contains(urlPathParent))
            {
                continue;
            }
        }
    }

    private void AddCollectedUrlPaths()
    {
        // GROUP BY gives one row per distinct UrlPath, so the set receives no duplicates.
        var urlPaths = _processDatabaseSession.Query<IEnumerable<string>>(
            (connection, transaction) => connection.Query<string>(@"SELECT UrlPath 
                                              FROM UrlResource 
                                              WHERE UrlType IN (0,3)
                                              GROUP BY UrlPath
                                              ORDER BY UrlPath"));

        _urlPaths = new HashSet<string>(urlPaths);
    }
}
