/*
 * Loads one stored Google account by its Id inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google;

public sealed class GetGoogleAccountByIdQuery : IDatabaseQuery<GoogleAccount>
{
    private readonly int _id;

    public GetGoogleAccountByIdQuery(int id)
    {
        _id = id;
    }

    /// <summary>
    /// FirstOrDefault gives null when no row has this Id.
    /// </summary>
    public GoogleAccount Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<GoogleAccount>(
                "SELECT * FROM GoogleAccount WHERE Id = @Id LIMIT 1",
                new { Id = _id },
                transaction)
            .FirstOrDefault();
    }
}
