/*
 * Looks up the Id of an audit's latest finished crawl, where latest means the highest Id. It
 * returns 0 when there is none or when the query fails.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using System;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.Archive.Queries;

internal sealed class GetMostRecentFinishedWebsiteAuditCrawlIdForAuditQuery : IDatabaseQuery<long>
{
    private readonly ILogger _logger;
    private readonly long _websiteAuditId;
    
    public GetMostRecentFinishedWebsiteAuditCrawlIdForAuditQuery(ILogger logger, long websiteAuditId)
    {
        _logger = logger.ForContext(GetType());
        _websiteAuditId = websiteAuditId;
    }

    public long Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        try
        {
            // Runs without the caller's transaction, and ORDER BY Id DESC with LIMIT 1 keeps only
            // the largest Id.
            var query = new CommandDefinition(
                commandText:
                "SELECT Id \r\nFROM WebsiteAuditCrawl \r\nWHERE WebsiteAuditId = @Id AND Status = 10\r\nORDER BY Id DESC\r\nLIMIT 1",
                parameters: new { Id = _websiteAuditId },
                transaction: null,
                flags: CommandFlags.None);

            // FirstOrDefault gives 0 when the audit has no finished crawl.
            return connection
                .Query<long>(query)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger
                .ForContext("WebsiteAuditId", _websiteAuditId)
                .Error(ex, "Error Getting Most Recent Finished WebsiteAuditCrawlId For Audit");
        }

        // Errors are logged with the audit id and also yield 0, matching the empty case.
        return default;
    }
}
