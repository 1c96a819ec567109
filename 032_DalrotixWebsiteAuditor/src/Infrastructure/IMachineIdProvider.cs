/*
 * Abstracts getting a machine identifier as a string through GetMachineId.
 */
namespace Dalrotix.WebsiteAuditor.Infrastructure
{
    public interface IMachineIdProvider
    {
        string GetMachineId();
    }
}
