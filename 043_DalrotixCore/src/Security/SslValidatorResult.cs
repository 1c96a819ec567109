/*
 * Holds the outcome of one SslValidator.Check run: entries per protocol and per cipher suite, the
 * certificates seen during the HTTP request, and the summary flags and counts derived from those
 * lists.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Security
{

    public class SslValidatorResult
    {

        // gets or sets whether the result was even checked
        public bool Checked { get; set; }

        public bool HasSslIssues { get; set; }

        public bool HasObsoleteProtocols { get; set; }

        public bool HasSecureProtocols { get; set; }

        public bool HasObsoleteCiphers { get; set; }

        public bool HasWeakCiphers { get; set; }

        public bool HasVulnerableCiphers { get; set; }

        // certificate
        public bool HasCertificateValid { get; set; }

        public string Error { get; set; }

        public Uri Uri { get; set; }

        public List<ProtocolVersion> Protocols { get; set; }

        public List<CipherSuite> CipherSuites { get; set; }

        public List<Certificate> Certificates { get; set; }
        public int CipherTls13Count { get; set; }
        public int CipherTls12Count { get; set; }
        public int CipherTls11Count { get; set; }
        public int CipherTls10Count { get; set; }
        public int CipherSSL30Count { get; set; }


        /// <summary>
        /// All three lists start empty and non-null, so Check can add to them at once, and a result
        /// cut short by an error still exposes empty lists.
        /// </summary>
        public SslValidatorResult()
        {
            Protocols = new List<ProtocolVersion>();
            CipherSuites = new List<CipherSuite>();
            Certificates = new List<Certificate>();
        }
    }
}
