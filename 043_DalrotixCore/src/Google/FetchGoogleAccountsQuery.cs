/*
 * Lists stored Google accounts ordered by email address. The list can be narrowed to accounts
 * whose Sheets column holds a type compatible with the requested one. The constructor turns the
 * optional type into a list once, and Execute adds a WHERE clause only when that list is
 * non-empty.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google;

public sealed class FetchGoogleAccountsQuery : IDatabaseQuery<IEnumerable<GoogleAccount>>
{
    private readonly List<GoogleAuthorizationType> _authorizationTypes;

    public FetchGoogleAccountsQuery(GoogleAuthorizationType? authorizationType = null)
    {
        _authorizationTypes = AuthTypesToFetch(authorizationType);
    }

    /// <summary>
    /// Maps a requested type to the stored types that satisfy it. For example, Analytics yields
    /// AnalyticsAndSearchConsole and Analytics, so accounts with the combined type also match.
    /// </summary>
    internal static List<GoogleAuthorizationType> AuthTypesToFetch(GoogleAuthorizationType? authorizationType)
    {
        if (!authorizationType.HasValue)
        {
            return [];
        }

        if (authorizationType.HasValue)
        {
            switch (authorizationType.Value)
            {
                case GoogleAuthorizationType.AnalyticsAndSearchConsole:
                    return [GoogleAuthorizationType.AnalyticsAndSearchConsole];
                // Sheets-only search
                case GoogleAuthorizationType.Sheets:
                    return [GoogleAuthorizationType.Sheets];
                // Search specifically for either analytics or analytics + console
                case GoogleAuthorizationType.Analytics:
                    return [GoogleAuthorizationType.AnalyticsAndSearchConsole, GoogleAuthorizationType.Analytics];
                // Search specifically for either search console or analytics + console
                case GoogleAuthorizationType.SearchConsole:
                    return [GoogleAuthorizationType.AnalyticsAndSearchConsole, GoogleAuthorizationType.SearchConsole];
            }
        }

        // A null request or any enum value not in the switch yields an empty list, which means no
        // filtering rather than no results.
        return [];
    }

    public IEnumerable<GoogleAccount> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<GoogleAccount>(
            "SELECT * FROM GoogleAccount " + (_authorizationTypes.Count > 0
                ? "WHERE ifnull(Sheets, 0) IN @AuthTypes"
                : string.Empty) + " ORDER BY EmailAddress",
            new { AuthTypes = _authorizationTypes },
            transaction);
    }
}
