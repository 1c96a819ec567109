/*
 * Cloud login payload of credentials plus machine identity, with no validation.
 */
namespace Dalrotix.License.Abstractions.Cloud;

public record LoginRequest
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string MachineId { get; set; }
    public string MachineName { get; set; }
}
