/*
 * Contract returning a machine identifier as a plain string.
 */
namespace Dalrotix.WebsiteAuditor.Infrastructure;

public interface IMachineIdProvider
{
    string GetMachineId();
}
