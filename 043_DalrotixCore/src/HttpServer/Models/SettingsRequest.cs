/*
 * Request body wrapping one Settings object, which may be null.
 */
#nullable enable

using Dalrotix.Configuration;

namespace Dalrotix.Core.HttpServer.Models;

public class SettingsRequest
{
	public Settings? Settings { get; set; }
}
