/*
 * Lists two scheduler states; Scheduled is zero and therefore the default.
 */
namespace Dalrotix.Core.Scheduling
{
    internal enum SchedulerStatus
    {
        Scheduled,
        Missed
    }
}
