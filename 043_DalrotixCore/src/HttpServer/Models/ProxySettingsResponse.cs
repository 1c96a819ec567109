/*
 * Carries the proxy host, port and credentials to a client. From copies the four proxy fields of
 * Settings, including the password.
 */
#nullable enable

using Dalrotix.Configuration;

namespace Dalrotix.Core.HttpServer.Models;

public class ProxySettingsResponse
{
	public string? ProxyHost { get; set; }

	public int ProxyPort { get; set; }

	public string? ProxyUsername { get; set; }

	public string? ProxyPassword { get; set; }

	public static ProxySettingsResponse From(Settings settings) => new()
	{
		ProxyHost = settings.ProxyHost,
		ProxyPort = settings.ProxyPort,
		ProxyUsername = settings.ProxyUsername,
		ProxyPassword = settings.ProxyPassword
	};
}
