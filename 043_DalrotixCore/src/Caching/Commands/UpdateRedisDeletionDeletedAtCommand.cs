/*
 * Marks one RedisDeletion row, found by Id, as done by storing the given DeletedAt time and
 * setting IsDeleted to 1 within the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Commands;

/// <summary>
/// Represents a command to update the DeletedAt timestamp for a RedisDeletion record.
/// </summary>
public sealed class UpdateRedisDeletionDeletedAtCommand(long id, DateTime deletedAt) : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Both columns change in one statement, and DeletingAt is left as is; an Id that matches
        // no row affects nothing.
        const string sql =
            """
            UPDATE RedisDeletion SET DeletedAt = @DeletedAt, IsDeleted = 1 WHERE Id = @Id
            """;

        var parameters = new
        {
            Id = id,
            DeletedAt = deletedAt
        };
        
        var commandDefinition = new CommandDefinition(sql, parameters, transaction, flags: CommandFlags.Buffered);
        
        connection.Execute(commandDefinition);
    }
}
