namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Requests;

/// <summary>
/// Request to add a new note to a user
/// </summary>
public sealed class AddUserNoteRequest
{
    /// <summary>
    /// Note text
    /// </summary>
#pragma warning disable CS8618, CS9264
    public string Note { get; set; }
#pragma warning restore CS8618, CS9264
}
