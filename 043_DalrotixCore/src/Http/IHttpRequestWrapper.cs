/*
 * Exposes a request's headers as a mutable name-to-value dictionary.
 */
namespace Dalrotix.Core.Http
{
    public interface IHttpRequestWrapper
    {
        Dictionary<string, string> Headers { get; set; }
    }
}
