/*
 * Replaces one dictionary row: any row with its Id is deleted, then the object is inserted through
 * the generated statement, both in the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.SpellCheck.Commands;

public sealed class InsertOrReplaceCustomDictionaryCommand : DatabaseCommandBase
{
    private readonly CustomDictionary _customDictionary;

    public InsertOrReplaceCustomDictionaryCommand(CustomDictionary customDictionary)
    {
        _customDictionary = customDictionary;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var insertSql = SqliteSqlBuilder.Insert<CustomDictionary>();

        // When no row has this Id, the delete affects nothing and the insert still runs.
        connection.Execute("DELETE FROM CustomDictionary WHERE Id = @Id", _customDictionary, transaction);

        connection.Execute(insertSql, _customDictionary, transaction);
    }
}
