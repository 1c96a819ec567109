using System.ComponentModel.DataAnnotations;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Requests;

/// <summary>
/// Request to change a user's password
/// </summary>
public sealed class ChangeUserPasswordRequest
{
    /// <summary>
    /// New password
    /// </summary>
#pragma warning disable CS8618, CS9264
    public string NewPassword { get; set; }
#pragma warning restore CS8618, CS9264
}
