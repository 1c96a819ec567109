/*
 * Contract for reading and replacing the current correlation identifier value.
 */
namespace Dalrotix.Monitoring.CorrelationId;

public interface ICorrelationIdProvider
{
    string Get();
    void Set(string correlationId);
}
