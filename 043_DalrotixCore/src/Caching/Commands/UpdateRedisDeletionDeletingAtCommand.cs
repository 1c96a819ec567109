using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Commands;

/// <summary>
/// Sets DeletingAt to the given timestamp for a RedisDeletion record, claiming it for deletion.
/// </summary>
public sealed class UpdateRedisDeletionDeletingAtCommand(long id, DateTime deletingAt) : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The claim is an unconditional overwrite. It does not check for an existing DeletingAt,
        // so two callers can both claim the same row.
        const string sql =
            """
            UPDATE RedisDeletion SET DeletingAt = @DeletingAt WHERE Id = @Id
            """;

        var parameters = new { Id = id, DeletingAt = deletingAt };

        var commandDefinition = new CommandDefinition(sql, parameters, transaction, flags: CommandFlags.Buffered);
        
        connection.Execute(commandDefinition);
    }
}
