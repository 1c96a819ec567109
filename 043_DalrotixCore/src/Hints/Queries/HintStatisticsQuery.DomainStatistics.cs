/*
 * Fills the shared _statistics object from one aggregate query over UrlResource: distinct external
 * hosts (UrlType 2), distinct subdomain hosts and subdomain URL rows.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
    private void ExtractDomainStatistics(IDbConnection connection)
    {
        // CASE without ELSE gives NULL for rows that don't match, and COUNT(DISTINCT) skips NULLs,
        // so each count covers only matching hosts.
        var domainStats = connection.QueryFirstOrDefault(@"
                    SELECT
                        COUNT(DISTINCT CASE WHEN UrlType = 2 THEN Host END) as ExternalDomains,
                        COUNT(DISTINCT CASE WHEN IsSubDomain = 1 THEN Host END) as Subdomains,
                        SUM(CASE WHEN IsSubDomain = 1 THEN 1 ELSE 0 END) as SubDomainUrls
                    FROM UrlResource");

        // If no row comes back, the existing statistics stay unchanged.
        if (domainStats != null)
        {
            // Convert.ToInt32 turns the numeric type the provider returns for each aggregate into
            // an int.
            _statistics.SubDomainUrls = Convert.ToInt32(domainStats.SubDomainUrls);
            _statistics.Subdomains = Convert.ToInt32(domainStats.Subdomains);
            _statistics.ExternalDomains = Convert.ToInt32(domainStats.ExternalDomains);
        }
    }
}
