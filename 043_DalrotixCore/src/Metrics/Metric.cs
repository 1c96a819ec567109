/*
 * Counters that IMetricsClient can increment, numbered 0 and 1.
 */
namespace Dalrotix.Core.Metrics
{
    public enum Metric
    {
        UsersLoggedInToday,
        ViewedAuditsToday
    }
}
