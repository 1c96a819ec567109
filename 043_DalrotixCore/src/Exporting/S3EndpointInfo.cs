namespace Dalrotix.Core.Exporting;

/// <summary>
/// Represents an S3 endpoint, consisting of a hostname (for S3 endpoints only) and
/// whether the endpoint is secured by SSL/TLS.
/// </summary>
/// <param name="Endpoint">A string containing the hostname, and optional port/path, to the S3 storage endpoint.</param>
/// <param name="Secure">
/// <b>true</b> if SSL for data transfer is desired. <b>false</b> if data transfer to the endpoint should
/// take place in the clear.
/// </param>
public record S3EndpointInfo(string Endpoint, bool Secure);
