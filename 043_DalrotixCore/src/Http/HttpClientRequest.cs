/*
 * Holds an HttpClientHandler together with an HttpRequestMessage.
 */
using System.Net.Http;

namespace Dalrotix.Core.Http;

public class HttpClientRequest
{
    public HttpClientHandler Handler { get; set; }

    public HttpRequestMessage Request { get; set; }
}
