/*
 * Read-query outcome: success flag, error text, column names and rows of string cells.
 */
namespace Dalrotix.Core.Data;

public class QueryResults
{
	public bool Success { get; set; }
	public string? Error { get; set; }
	public System.Collections.Generic.List<string>? Columns { get; set; }
	public System.Collections.Generic.List<System.Collections.Generic.List<string>>? Items { get; set; }
}
