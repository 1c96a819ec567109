/*
 * Request shapes: a machine with an admin key, a user deletion by Uuid, and an empty users
 * request.
 */
namespace Dalrotix.License.Abstractions.Server
{
    public class ServerMachineRequest
    {
        public string? MachineId { get; set; }

        public string? MachineName { get; set; }

        public string? AdminKey { get; set; }
    }
    public class DeleteServerUserRequest
    {
        public string? Uuid { get; set; }
    }


    public class ServerUsersRequest
    { }
}
