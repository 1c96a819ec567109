/*
 * Reads the UserAgent rows of one device kind, fixed when the query is built, in Id order.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.UserAgents;

/// <summary>
/// The stored user agents of the UserAgent table, mobile or desktop.
/// </summary>
public sealed class FetchUserAgentsQuery : IDatabaseQuery<IEnumerable<UserAgent>>
{
    private readonly bool _isMobile;

    public FetchUserAgentsQuery(bool isMobile)
    {
        _isMobile = isMobile;
    }

    public IEnumerable<UserAgent> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The flag is passed as the Dapper parameter @IsMobile rather than written into the SQL
        // text.
        return connection.Query<UserAgent>(
            "SELECT Id, IsMobile, Name, Value, IsDefault, ChromeDeviceName FROM UserAgent WHERE IsMobile = @IsMobile ORDER BY Id",
            new { IsMobile = _isMobile },
            transaction);
    }
}
