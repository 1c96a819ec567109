/*
 * Asynchronous compliance check that, by default, may reuse a cached result.
 */
namespace Dalrotix.Core.Compliance;

public interface ISystemComplianceService
{
	Task<ComplianceResult> IsCompliantAsync(bool useCache = true);
}
