/*
 * Finds one stored Google account for an email address whose Sheets column falls in a group of
 * types derived from the requested type. When several rows qualify, the lowest Id wins.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google;

public sealed class GetGoogleAccountByIdEmailAddress : IDatabaseQuery<GoogleAccount>
{
    private readonly string _email;

    private readonly IReadOnlyList<GoogleAuthorizationType> _authorizationTypes;

    public GetGoogleAccountByIdEmailAddress(string email, GoogleAuthorizationType authorizationType)
    {
        _email = email;
        _authorizationTypes = MatchingAuthTypes(authorizationType);
    }

    /// <summary>
    /// Treats the three analytics and search-console types as interchangeable. Requesting
    /// SearchConsole matches accounts stored as any of the three, while any other type matches only
    /// itself.
    /// </summary>
    internal static IReadOnlyList<GoogleAuthorizationType> MatchingAuthTypes(GoogleAuthorizationType authorizationType) =>
        authorizationType switch
        {
            GoogleAuthorizationType.AnalyticsAndSearchConsole 
                or GoogleAuthorizationType.Analytics 
                or GoogleAuthorizationType.SearchConsole 
                    => [GoogleAuthorizationType.AnalyticsAndSearchConsole, GoogleAuthorizationType.Analytics, GoogleAuthorizationType.SearchConsole],
            _ => [authorizationType]
        };

    public GoogleAccount Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Returns null when no row matches both the email and the type group.
        return connection.Query<GoogleAccount>(
                "SELECT * FROM GoogleAccount WHERE EmailAddress = @Email AND ifnull(Sheets, 0) IN @AuthTypes ORDER BY Id LIMIT 1",
                new { Email = _email, AuthTypes = _authorizationTypes },
                transaction)
            .FirstOrDefault();
    }
}
