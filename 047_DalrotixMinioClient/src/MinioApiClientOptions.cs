namespace Dalrotix.Minio.Client;

/// <summary>
/// Options for building <see cref="MinioApiClient" />.
/// </summary>
public sealed class MinioApiClientOptions
{
    public string? Endpoint { get; set; }      // Include port if not default (e.g., "localhost:9000").
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    /// <summary>
    /// Choose between HTTPS and plain HTTP here, since the endpoint cannot carry a scheme.
    /// </summary>
    public bool Https { get; set; }            // [Default=false]. Set to true when using HTTPS.
}
