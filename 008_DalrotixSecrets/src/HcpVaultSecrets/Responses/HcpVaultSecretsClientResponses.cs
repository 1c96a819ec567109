using System.Text.Json.Serialization;

namespace Dalrotix.Secrets.HcpVaultSecrets.Responses;

/// <summary>
/// Shape of the secrets response; only names and version values are read.
/// </summary>
public sealed class SecretsResponse
{
	[JsonPropertyName("secrets")]
    public Secret[] Secrets { get; set; }
}

/// <summary>
/// One secret entry; its value lives under the nested version object.
/// </summary>
public sealed class Secret
{
	[JsonPropertyName("name")]
    public string Name { get; set; }

	[JsonPropertyName("version")]
    public SecretVersion SecretVersion { get; set; }
	
	[JsonPropertyName("created_at")]
	public DateTime CreatedAt { get; set; }
	
	[JsonPropertyName("latest_version")]
	public string LatestVersion { get; set; }
	
	[JsonPropertyName("created_by")]
	public CreatedBy CreatedBy { get; set; }
	
	[JsonPropertyName("sync_status")]
	public SyncStatus SyncStatus { get; set; }
}

/// <summary>
/// Has no members, so any sync status fields are dropped on deserialisation.
/// </summary>
public sealed class SyncStatus
{
}

/// <summary>
/// The version object of a secret; only its value is read.
/// </summary>
public sealed class SecretVersion
{
	[JsonPropertyName("value")]
	public string Value { get; set; }
}

/// <summary>
/// Has no members, so the author fields are dropped on deserialisation.
/// </summary>
public sealed class CreatedBy
{
}

/// <summary>
/// The OAuth client-credentials token reply; only the access token is read.
/// </summary>
public sealed class TokenResponse
{
	[JsonPropertyName("access_token")]
	public string AccessToken { get; set; }
}
