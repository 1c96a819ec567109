// Stand-in for Rebex.Security.Certificates.Certificate (Rebex TLS, a paid licensed library that is not used):
// the certificate a server presented, made from .NET's own X509Certificate2 as the Http requesters do
// with `(Certificate)x509Certificate2`. Only the members the project calls.
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    public class Certificate
    {
        private readonly X509Certificate2 _certificate;

        private Certificate(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        /// <summary>No handshake (plain http, failed connection) gives a null certificate, which stays null.</summary>
        public static explicit operator Certificate(X509Certificate2 certificate) =>
            certificate == null ? null : new Certificate(certificate);
    }
}
