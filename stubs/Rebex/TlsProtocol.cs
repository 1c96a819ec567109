// Stand-in for Rebex.Net.TlsProtocol (Rebex TLS, a paid licensed library that is not used): the SSL/TLS protocol
// versions the TLS checks name. Only the members the project calls.
namespace Rebex.Net
{
    public enum TlsProtocol
    {
        None,
        SSL30,
        TLS10,
        TLS11,
        TLS12,
        TLS13,
    }
}
