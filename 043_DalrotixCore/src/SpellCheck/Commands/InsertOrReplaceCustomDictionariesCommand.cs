/*
 * Saves a batch of dictionaries in the caller's transaction. Rows that already have an identity
 * are updated and the rest are inserted, using insert and update statements generated once from
 * the CustomDictionary type and reused for every item.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Commands;

public sealed class InsertOrReplaceCustomDictionariesCommand : DatabaseCommandBase
{
    private readonly CustomDictionary[] _customDictionaries;

    public InsertOrReplaceCustomDictionariesCommand(CustomDictionary[] customDictionaries)
    {
        _customDictionaries = customDictionaries;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var insertSql = SqliteSqlBuilder.Insert<CustomDictionary>();
        var updateSql = SqliteSqlBuilder.Update<CustomDictionary>();

        foreach (var item in _customDictionaries)
        {
            // An Id of zero or below marks a row not yet stored, so it is inserted. An empty array
            // runs no statements.
            if (item.Id > 0)
            {
                connection.Execute(updateSql, item, transaction);
            }
            else
            {
                connection.Execute(insertSql, item, transaction);
            }
        }
    }
}
