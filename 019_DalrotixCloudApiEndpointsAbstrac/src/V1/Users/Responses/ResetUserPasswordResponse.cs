using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

/// <summary>
/// Returns only a message, which may be null, for a password reset request.
/// </summary>
public class ResetUserPasswordResponse
{
    [AllowNull]
    public string Message { get; set; }
}
