/*
 * Saves a WebsiteAnalysis record through Dapper. An Id of zero means the record was never stored,
 * so it is inserted and the new row id is read back into the object; any other Id updates the
 * existing row. Serialize writes the four list properties into their string counterparts as JSON.
 * Execute does not call Serialize, so those string properties hold whatever was last assigned to
 * them.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Website.Commands;

public sealed class InsertOrUpdateWebsiteAnalysisCommand : DatabaseCommandBase
{
    private readonly WebsiteAnalysis _websiteAnalysis;

    public InsertOrUpdateWebsiteAnalysisCommand(WebsiteAnalysis websiteAnalysis)
    {
        _websiteAnalysis = websiteAnalysis;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Zero is the "not yet saved" marker; an object that keeps Id 0 after saving would be
        // inserted again on the next Execute.
        if (_websiteAnalysis.Id == 0)
        {
            var sql = SqliteSqlBuilder.InsertWithRowId<WebsiteAnalysis>();
            // The generated insert statement returns the row id, so it is read with Query rather
            // than Execute.
            var ids = connection.Query<long>(sql, _websiteAnalysis);
            // FirstOrDefault gives 0 when no id comes back, which leaves the object still looking
            // unsaved.
            _websiteAnalysis.Id = ids.FirstOrDefault();
        }
        else
        {
            // The update is keyed on the object's existing Id, and all parameters are taken from
            // the same object.
            var sql = SqliteSqlBuilder.Update<WebsiteAnalysis>();
            connection.Execute(sql, _websiteAnalysis);
        }
    }

    internal static void Serialize(WebsiteAnalysis websiteAnalysis)
    {
        websiteAnalysis.SerializedNotFoundResults =
            JsonHelper.Serialize(websiteAnalysis.NotFoundResults);
        
        websiteAnalysis.SerializedResolvingUrls =
            JsonHelper.Serialize(websiteAnalysis.ResolvingUrls);
        
        websiteAnalysis.SerializedDisallowedJavaScriptExamples =
            JsonHelper.Serialize(websiteAnalysis.DisallowedJavaScriptExamples);
        
        websiteAnalysis.SerializedDisallowedStyleSheetExamples =
            JsonHelper.Serialize(websiteAnalysis.DisallowedStyleSheetExamples);
    }
}
