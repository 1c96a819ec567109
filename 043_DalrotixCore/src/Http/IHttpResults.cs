/*
 * Settable response encoding details. Gzip and Deflate are nullable, so they can be left unset,
 * which is distinct from false.
 */
namespace Dalrotix.Core.Http
{
    public interface IHttpResults
    {
        string ContentType { get; set; }
        string CharSet { get; set; }
        string CharSetHint { get; set; }
        string Encoding { get; set; }
        string ContentEncoding { get; set; }
        bool? Gzip { get; set; }
        bool? Deflate { get; set; }
    }
}
