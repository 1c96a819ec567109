/*
 * Implements IMetricsClient by discarding every increment request.
 */
namespace Dalrotix.Core.Metrics
{
    public class NoOpMetricsClient : IMetricsClient
    {
        public void IncrementMetric(Metric metricToIncrement)
        {
            // Do nothing
        }
    }
}
