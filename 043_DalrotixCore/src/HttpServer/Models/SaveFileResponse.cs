/*
 * Outcome of a file save: an error flag, a message and the resulting path.
 */
#nullable enable


namespace Dalrotix.Core.HttpServer.Models;

public class SaveFileResponse
{
	public bool IsError { get; set; }

	public string? ErrorMessage { get; set; }

	public string? SaveFilePath { get; set; }
}
