using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

/// <summary>
/// Reports whether a user can be added, with an optional message that may be null.
/// </summary>
public sealed class CanAddUserResponse
{
    public bool Result { get; set; }
    [AllowNull]
    public string Message { get; set; }
}
