namespace Dalrotix.Api.Auth;

/// <summary>
/// Supplies the management subject of the current request.
/// </summary>
public interface IManagementSubjectProvider
{
    /// <summary>
    /// The subject id of the management caller, or null when there is none.
    /// </summary>
    string? GetSubjectId();
}
