/*
 * Clears DeletingAt on one RedisDeletion row, found by Id, inside the caller's transaction, so the
 * row no longer shows as claimed.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Commands;

/// <summary>
/// Sets DeletingAt to NULL for a RedisDeletion record, releasing the claim.
/// </summary>
public sealed class ResetRedisDeletionDeletingAtCommand(long id) : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // DeletedAt and IsDeleted are left unchanged, and an Id that matches no row updates
        // nothing without raising an error.
        const string sql =
            """
            UPDATE RedisDeletion SET DeletingAt = NULL WHERE Id = @Id
            """;

        var parameters = new { Id = id };

        var commandDefinition = new CommandDefinition(sql, parameters, transaction, flags: CommandFlags.Buffered);
        
        connection.Execute(commandDefinition);
    }
}
