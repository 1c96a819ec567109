namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Deletes all credentials belonging to a user.
/// </summary>
public interface IUserCredentialCleanupService
{
    /// <summary>
    /// The int result is a count of the credentials deleted.
    /// </summary>
    ValueTask<int> DeleteAllForUserAsync(string subjectId, CancellationToken cancellationToken);
}
