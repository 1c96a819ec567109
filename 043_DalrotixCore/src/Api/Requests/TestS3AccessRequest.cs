/*
 * S3 endpoint, credentials and bucket name for testing access to that bucket.
 */
namespace Dalrotix.Core.Api.Requests;

public sealed record TestS3AccessRequest
{
	public string? Endpoint { get; set; }
    
	public string? AccessKey { get; set; }
    
	public string? SecretKey { get; set; }
    
	public string? Bucket { get; set; }
}
