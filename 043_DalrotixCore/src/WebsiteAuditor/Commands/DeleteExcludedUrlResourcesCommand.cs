/*
 * Neither the constructor nor Execute contains any statements, so running this command does no
 * database work, and the lookup passed in is not kept.
 */
using System.Data;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class DeleteExcludedUrlResourcesCommand : DatabaseCommandBase
{

    public DeleteExcludedUrlResourcesCommand(UriPathDirectiveLookup excludedRobotsesLookup)
    {
        
    }


    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
    }

}
