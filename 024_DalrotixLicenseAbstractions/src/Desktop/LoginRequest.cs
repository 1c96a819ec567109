namespace Dalrotix.License.Abstractions.Desktop;

/// <summary>
/// Login body; MachineId is not nullable, unlike the other fields.
/// </summary>
public record LoginRequest
{
    public string? Email { get;  set; }

    public string? Password { get; set; }

    /// <summary>
    /// Must be a machine ID because this shapes the return response
    /// </summary>
    public string MachineId { get; set; }

    public string? MachineName { get; set; }
}
