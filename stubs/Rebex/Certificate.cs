// Stand-in for Rebex.Security.Certificates (Rebex TLS, a paid licensed library that is not used): the certificates a
// server presented, made from .NET's own X509Certificate2 as the Http requesters do with `(Certificate)x509Certificate2`,
// the chain they form and its validation. Only the members the project calls.
using System.Collections;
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

        internal X509Certificate2 X509 => _certificate;

        /// <summary>No handshake (plain http, failed connection) gives a null certificate, which stays null.</summary>
        public static explicit operator Certificate(X509Certificate2 certificate) =>
            certificate == null ? null : new Certificate(certificate);

        public string GetCommonName() => _certificate.GetNameInfo(X509NameType.SimpleName, false);

        /// <summary>The DNS names of the subject alternative name extension.</summary>
        public string[] GetCommonNames() =>
            _certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames()).ToArray();

        public DateTime GetEffectiveDate() => _certificate.NotBefore;

        public DateTime GetExpirationDate() => _certificate.NotAfter;

        public DistinguishedName GetIssuer() => new(_certificate.IssuerName);

        public DistinguishedName GetSubject() => new(_certificate.SubjectName);

        /// <summary>Size of the public key in bits.</summary>
        public int GetKeySize() =>
            (_certificate.GetRSAPublicKey() as System.Security.Cryptography.AsymmetricAlgorithm
             ?? _certificate.GetECDsaPublicKey() as System.Security.Cryptography.AsymmetricAlgorithm
             ?? _certificate.GetDSAPublicKey())?.KeySize ?? 0;
    }

    public sealed class DistinguishedName
    {
        private readonly X500DistinguishedName _name;

        internal DistinguishedName(X500DistinguishedName name)
        {
            _name = name;
        }

        /// <summary>The value of the CN attribute, or null when the name has none.</summary>
        public string GetCommonName() =>
            _name.EnumerateRelativeDistinguishedNames()
                .FirstOrDefault(n => !n.HasMultipleElements && n.GetSingleElementType().Value == "2.5.4.3")
                ?.GetSingleElementValue();

        public override string ToString() => _name.Name;
    }

    public enum ValidationOptions
    {
        None,
    }

    public enum CertificateRequestHandler
    {
        None,
        /// <summary>Offer a matching certificate from the current user's store.</summary>
        StoreSearch,
    }

    public sealed class ValidationResult
    {
        internal ValidationResult(bool valid)
        {
            Valid = valid;
        }

        public bool Valid { get; }
    }

    /// <summary>The server's certificate first, then the certificates that lead to its root.</summary>
    public sealed class CertificateChain : IEnumerable<Certificate>
    {
        private readonly List<Certificate> _certificates;

        internal CertificateChain(List<Certificate> certificates)
        {
            _certificates = certificates;
        }

        /// <summary>Valid when the chain builds to a trusted root, every certificate is within its dates and the
        /// first one names serverName. Revocation is not checked, as .NET's HTTPS requests don't by default.</summary>
        public ValidationResult Validate(string serverName, ValidationOptions options)
        {
            if (_certificates.Count == 0)
                return new ValidationResult(false);

            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(_certificates.Skip(1).Select(c => c.X509).ToArray());
            var leaf = _certificates[0].X509;
            return new ValidationResult(chain.Build(leaf) && leaf.MatchesHostname(serverName));
        }

        public IEnumerator<Certificate> GetEnumerator() => _certificates.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
