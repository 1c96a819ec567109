/*
 * Picks which Google OAuth client id and secret pair the app uses, a cloud pair or a desktop pair,
 * from the deployment settings. CredentialsType reads the cloud flag and the client-mode server
 * settings. GetGoogleCredentialsFromServer returns both the main and the Sheets credentials for an
 * optional account. GetClientSecret maps a known client id back to its secret.
 */
using System;
using System.Text.Json.Serialization;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Core.Statics;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Google;

/// <summary>
/// One client id and secret pair. GoogleCredentialsResponse holds two of these.
/// </summary>
public sealed class GoogleCredentials
{
	public string ClientId { get; set; }

	public string ClientSecret { get; set; }
}

public class GoogleCredentialsClient
{
	private readonly ILogger _logger;
	/// <summary>
	/// Set once in the constructor, so an instance keeps this value even if the settings change
	/// later.
	/// </summary>
	public GoogleCredentialsType Type { get; private set; }

	public GoogleCredentialsClient(ILogger logger)
	{
		_logger = logger.ForContext(GetType());
		Type = CredentialsType();
	}

	/// <summary>
	/// The cloud flag wins; otherwise Client mode with a non-empty ServerHost and a port above 0
	/// gives CloudDesktop. For example, Client mode with port 0 falls through to Desktop.
	/// </summary>
	internal static GoogleCredentialsType CredentialsType()
	{
		if (StaticServiceProvider.Common.DalrotixConfig.IsCloud)
		{
			return GoogleCredentialsType.Cloud;
		}

		Settings settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.Mode.Equals(Mode.Client) && !string.IsNullOrEmpty(settings.ServerHost) && settings.ServerPort > 0)
		{
			return GoogleCredentialsType.CloudDesktop;
		}

		return GoogleCredentialsType.Desktop;
	}

	/// <summary>
	/// Each comparison is ordinal, so ids that differ only in case do not match.
	/// </summary>
	public static string GetClientSecret(string clientId)
	{
		string text = clientId;
		if (string.Equals(text, GoogleStatics.CloudClientId, StringComparison.Ordinal))
		{
			return GoogleStatics.CloudClientSecret;
		}

		if (string.Equals(text, GoogleStatics.DesktopClientId, StringComparison.Ordinal))
		{
			return GoogleStatics.DesktopClientSecret;
		}

		if (string.Equals(text, GoogleStatics.DesktopSheetsClientId, StringComparison.Ordinal))
		{
			return GoogleStatics.DesktopSheetsClientSecret;
		}

		// An unknown id gets the cloud secret on Cloud and CloudDesktop installs, and the desktop
		// secret otherwise.
		if (CredentialsType() != GoogleCredentialsType.Desktop)
		{
			return GoogleStatics.CloudClientSecret;
		}

		return GoogleStatics.DesktopClientSecret;
	}
	
	public GoogleCredentialsResponse GetGoogleCredentialsFromServer(GoogleAccount? googleAccount = null)
	{
		bool useCloud = false;
		// A null account, or one with an empty ClientId, follows the install type. Otherwise only
		// an exact match on the cloud client id selects cloud, so a desktop or unknown id gets
		// desktop credentials even on a cloud install.
		if (googleAccount?.ClientId.IsNullOrEmpty() ?? true)
		{
			if (Type != GoogleCredentialsType.Desktop)
			{
				useCloud = true;
			}
		}
		else if (string.Equals(googleAccount.ClientId, GoogleStatics.CloudClientId, StringComparison.Ordinal))
		{
			useCloud = true;
		}

		if (useCloud)
		{
			_logger.Information("GoogleCredentialsClient: Cloud Google Credentials Used");
			// The cloud path reuses one pair for both Google and Sheets access.
			return new GoogleCredentialsResponse
			{
				GoogleCredentials = new GoogleCredentials
				{
					ClientId = GoogleStatics.CloudClientId,
					ClientSecret = GoogleStatics.CloudClientSecret
				},
				GoogleSheetsCredentials = new GoogleCredentials
				{
					ClientId = GoogleStatics.CloudClientId,
					ClientSecret = GoogleStatics.CloudClientSecret
				}
			};
		}

		_logger.Information("GoogleCredentialsClient: Desktop Google Credentials Used");
		// The desktop path uses a separate pair for Sheets.
		return new GoogleCredentialsResponse
		{
			GoogleCredentials = new GoogleCredentials
			{
				ClientId = GoogleStatics.DesktopClientId,
				ClientSecret = GoogleStatics.DesktopClientSecret
			},
			GoogleSheetsCredentials = new GoogleCredentials
			{
				ClientId = GoogleStatics.DesktopSheetsClientId,
				ClientSecret = GoogleStatics.DesktopSheetsClientSecret
			}
		};
	}
}

public class GoogleCredentialsResponse
{
	public GoogleCredentials GoogleCredentials { get; set; }
	public GoogleCredentials GoogleSheetsCredentials { get; set; }
}
