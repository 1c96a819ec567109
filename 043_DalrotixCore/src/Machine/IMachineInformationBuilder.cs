/*
 * Declares a single Build call that produces a MachineInformation.
 */
using Dalrotix.Common;

namespace Dalrotix.Core.Machine
{
    public interface IMachineInformationBuilder
    {
        MachineInformation Build();
    }
}
