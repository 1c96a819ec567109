/*
 * Wraps a MachineInformation snapshot with a user id and two flags, SendUpdate and Errored, each
 * serialized through BooleanConverter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Machine;

public sealed class IntercomMachineInformation
{
    [JsonConverter(typeof(BooleanConverter))]
    public bool SendUpdate { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Errored { get; set; }

    public MachineInformation MachineInformation { get; set; }

    public int UserId { get; set; }
}
