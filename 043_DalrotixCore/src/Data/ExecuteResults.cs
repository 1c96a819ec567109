/*
 * Outcome of a write: success flag, error text and affected rows.
 */
namespace Dalrotix.Core.Data;

public class ExecuteResults
{
	public bool Success { get; set; }
	public string? Error { get; set; }
	public int RowsAffected { get; set; }
}
