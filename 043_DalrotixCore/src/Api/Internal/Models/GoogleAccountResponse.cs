/*
 * Copies a GoogleAccount into an immutable response record, field by field, for all fifteen of its
 * properties. From handles one account, and FromMany reuses From for a sequence.
 */
using Dalrotix.Core.Google;

namespace Dalrotix.Core.Api.Internal.Models;

public sealed record GoogleAccountResponse
{
    public int Id { get; init; }
    public string ClientId { get; init; }
    public string EmailAddress { get; init; }
    public string ImageUrl { get; init; }
    public string Error { get; init; }
    public DateTime Added { get; init; }
    public DateTime LastUsed { get; init; }
    public GoogleAuthorizationType Sheets { get; init; }
    public int FailedCount { get; init; }
    public bool UsedCloudCreds { get; init; }
    public int ExpiresIn { get; init; }
    public string TokenType { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public bool IsAuthenticated { get; init; }
    public string AuthenticationError { get; init; }

    /// <summary>
    /// A null account throws ArgumentNullException instead of returning null. Each value is plainly
    /// assigned to the matching init property.
    /// </summary>
    public static GoogleAccountResponse From(GoogleAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        return new GoogleAccountResponse
        {
            Id = account.Id,
            ClientId = account.ClientId,
            EmailAddress = account.EmailAddress,
            ImageUrl = account.ImageUrl,
            Error = account.Error,
            Added = account.Added,
            LastUsed = account.LastUsed,
            Sheets = account.Sheets,
            FailedCount = account.FailedCount,
            UsedCloudCreds = account.UsedCloudCreds,
            ExpiresIn = account.ExpiresIn,
            TokenType = account.TokenType,
            ExpiryDate = account.ExpiryDate,
            IsAuthenticated = account.IsAuthenticated,
            AuthenticationError = account.AuthenticationError,
        };
    }

    /// <summary>
    /// Never returns null. A null sequence gives an empty list, and null entries are skipped, so
    /// the result can be shorter than the input. For example, three accounts with one null give two
    /// responses, kept in input order.
    /// </summary>
    public static List<GoogleAccountResponse> FromMany(IEnumerable<GoogleAccount> accounts)
    {
        if (accounts == null)
        {
            return [];
        }

        var responses = new List<GoogleAccountResponse>();
        foreach (var account in accounts)
        {
            if (account is not null)
            {
                responses.Add(From(account));
            }
        }

        return responses;
    }
}
