/*
 * Shared success and error fields for response models; only subclasses can be instantiated.
 */
#nullable enable


namespace Dalrotix.Core.HttpServer.Models;

public abstract class BaseResponse
{
	public bool IsSuccess { get; set; }

	public bool IsError { get; set; }

	public string? ErrorMessage { get; set; }

	protected BaseResponse()
	{
	}
}
