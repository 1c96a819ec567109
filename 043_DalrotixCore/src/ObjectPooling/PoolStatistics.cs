namespace Dalrotix.Core.ObjectPooling;

/// <summary>
/// Snapshot of one pool's counters; every value is fixed at creation.
/// </summary>
public sealed class PoolStatistics
{
	/// <summary> Total number of Get() calls </summary>
	public long TotalGets { get; init; }
	
	/// <summary> Total number of Return() calls (may be > Returns for non-poolable objects) </summary>
	public long TotalReturns { get; init; }
	
	/// <summary> Total objects created via Create() </summary>
	public long TotalCreated { get; init; }
	
	/// <summary> Total reused (IsFirstLease == false) </summary>
	public long TotalReused { get; init; }
	
	/// <summary> Currently checked out (leaked or in-flight) </summary>
	public long CurrentlyCheckedOut { get; init; }
	
	/// <summary> Objects returned that weren't from pool (IsFirstLease was true) </summary>
	public long TotalNonReturns { get; init; }
	
	/// <summary> Estimated objects currently available in pool (may be delayed) </summary>
	public long? CurrentlyInPoolEstimate { get; init; }

	/// <summary>
	/// CurrentlyInPoolEstimate may be null, and it then prints as an empty value after "InPool:".
	/// </summary>
	public override string ToString() =>
		$"InPool: {CurrentlyInPoolEstimate}, CheckedOut: {CurrentlyCheckedOut}, " +
		$"Gets: {TotalGets:N0}, Returns: {TotalReturns:N0}, Created: {TotalCreated:N0}, Reused: {TotalReused:N0}, NonReturns: {TotalNonReturns:N0}";
}
