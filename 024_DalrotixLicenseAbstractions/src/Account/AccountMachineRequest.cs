/*
 * Immutable pairing of a user id with a machine's id and name, set once through the constructor.
 */
namespace Dalrotix.License.Abstractions.Account;

public class AccountMachineRequest
{
    public int UserId { get; }
    public string MachineId { get; }
    public string MachineName { get; }
    public bool IsServer { get; }

    /// <summary>
    /// isServer defaults to false, and IsValid does not check it.
    /// </summary>
    public AccountMachineRequest(int userId, string machineId, string machineName, bool isServer = false)
    {
        UserId = userId;
        MachineId = machineId;
        MachineName = machineName;
        IsServer = isServer;
    }

    public bool IsValid()
    {
        // Zero counts as an unset user id, while negative ids are not rejected.
        if (UserId == 0)
        {
            return false;
        }

        if (string.IsNullOrEmpty(MachineName))
        {
            return false;
        }

        if (string.IsNullOrEmpty(MachineId))
        {
            return false;
        }

        return true;
    }
}
