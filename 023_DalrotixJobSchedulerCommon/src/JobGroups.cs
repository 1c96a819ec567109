/*
 * Holds a shared string constant naming the maintenance job group.
 */
namespace Dalrotix.JobScheduler.Common;

public static class JobGroups
{
    public const string Maintenance = "maintenance";
}
