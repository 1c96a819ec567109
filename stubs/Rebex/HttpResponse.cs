// Stand-in for Rebex.Net.HttpResponse (Rebex HTTPS, a paid licensed library that is not used): the received
// response as HttpRequestHttpWebResponseWrapper reads it. Only the members the project reads; in this build
// no Rebex request makes one (the HttpClient requesters fill the wrapper themselves).
using System.Collections.Specialized;

namespace Rebex.Net
{
    public class HttpResponse
    {
        public int StatusCode { get; init; }
        public string StatusDescription { get; init; }
        public string ContentType { get; init; }
        public long ContentLength { get; init; }
        public NameValueCollection Headers { get; init; } = new NameValueCollection();
        public string CharacterSet { get; init; }
        public string ContentEncoding { get; init; }
        public string Method { get; init; }
        public Version ProtocolVersion { get; init; }
        public Uri ResponseUri { get; init; }
        public string Server { get; init; }
    }
}
