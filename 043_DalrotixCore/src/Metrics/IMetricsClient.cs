/*
 * Contract for incrementing a counter named by the Metric enum.
 */
namespace Dalrotix.Core.Metrics
{
    public interface IMetricsClient
    {
        void IncrementMetric(Metric metricToIncrement);

    }
}
