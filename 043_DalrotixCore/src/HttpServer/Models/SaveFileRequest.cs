/*
 * Request naming a file to save under a new path, optionally deleting the original.
 */
#nullable enable


namespace Dalrotix.Core.HttpServer.Models;

public class SaveFileRequest
{
	public string? OriginalFilePath { get; set; }

	public string? SaveFilePath { get; set; }

	public bool DeleteOriginalFile { get; set; }
}
