/*
 * Lists schedule repeat intervals; None is zero and therefore the default.
 */
namespace Dalrotix.Core.Scheduling
{
    internal enum Interval
    {
        None,
        Monthly,
        Fortnightly,
        Weekly,
        Daily,
        Once
    }
}
