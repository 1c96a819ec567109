/*
 * Request body carrying a single secret key string.
 */
namespace Dalrotix.Core.HttpServer.Models;

public class ServerConnectionRequest
{
    public string SecretKey { get; set; }
}
