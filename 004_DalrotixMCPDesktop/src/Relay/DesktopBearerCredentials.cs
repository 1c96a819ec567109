using System.Security.Cryptography;
using System.Text;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// The desktop's loopback OAuth client credentials: the machine id is the client id and the
/// secret is derived from the machine's protected MCP bearer key, so the registrar and the bearer
/// minter arrive at the same secret without storing it.
/// </summary>
public static class DesktopBearerCredentials
{
    /// <summary>
    /// HMAC-SHA256 over the machine id, keyed with the bearer key, as unpadded base64url.
    /// </summary>
    public static string DeriveSecret(string machineId, string bearerKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentException.ThrowIfNullOrWhiteSpace(bearerKey);

        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(bearerKey), Encoding.UTF8.GetBytes(machineId));
        return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Names the settings that are blank, for the log line written when no secret can be derived.
    /// </summary>
    public static string DescribeMissing(string? machineId, string? bearerKey)
    {
        var missing = new List<string>(2);
        if (string.IsNullOrWhiteSpace(machineId))
        {
            missing.Add("MachineId");
        }

        if (string.IsNullOrWhiteSpace(bearerKey))
        {
            missing.Add("McpBearerKey");
        }

        return missing.Count == 0 ? "nothing" : string.Join(" and ", missing);
    }
}
