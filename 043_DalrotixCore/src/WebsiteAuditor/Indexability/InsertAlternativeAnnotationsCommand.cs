/*
 * Inserts a list of AlternativeAnnotation rows inside the caller's transaction, using the
 * statement from SqliteSqlBuilder.InsertWithRowId.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability;

public sealed class InsertAlternativeAnnotationsCommand : DatabaseCommandBase
{
    private readonly List<AlternativeAnnotation> _annotations;

    public InsertAlternativeAnnotationsCommand(List<AlternativeAnnotation> annotations)
    {
        this._annotations = annotations;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A null or empty list returns before any SQL is built or sent.
        if (this._annotations == null || this._annotations.Count == 0)
            return;

        var cmd = SqliteSqlBuilder.InsertWithRowId<AlternativeAnnotation>();

        // Given a list, Dapper runs the statement once per item.
        connection.Execute(cmd, this._annotations, transaction);
    }
}
