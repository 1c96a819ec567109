/*
 * Counts one audit's finished crawls, logging any database error and returning 0 in its place.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Serilog;
using System;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

internal sealed class GetFinishedWebsiteAuditCrawlCountForAuditQuery : IDatabaseQuery<int>
{
    private readonly ILogger _logger;
    private readonly long _websiteAuditId;
    
    public GetFinishedWebsiteAuditCrawlCountForAuditQuery(ILogger logger, long websiteAuditId)
    {
        // The logger is scoped to this query type for the error entry below.
        _logger = logger.ForContext(GetType());
        _websiteAuditId = websiteAuditId;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        try
        {
            // Transaction is null, so the count runs outside whatever transaction the caller
            // passed in.
            var query = new CommandDefinition(
                commandText: 
                "SELECT COUNT(0) \r\nFROM WebsiteAuditCrawl \r\nWHERE WebsiteAuditId = @Id AND Status = 10",
                parameters: new { Id = _websiteAuditId },
                transaction: null,
                flags: CommandFlags.None);

            // COUNT always yields exactly one row, which QuerySingle requires.
            return connection.QuerySingle<int>(query);
        }
        catch (Exception ex)
        {
            _logger
                .ForContext("WebsiteAuditId", _websiteAuditId)
                .Error(ex, "Error Getting Finished Audit Count For Audit");
        }

        // Reached only after a logged failure, so callers see 0 both when there are no finished
        // crawls and when an error occurred.
        return 0;
    }
}
