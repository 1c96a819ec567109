// Stand-in for the TLS socket part of the paid Rebex library (Rebex.Net: TlsSocket, TlsClientSocket, their parameters
// and enums), which the SSL/TLS check uses to probe one cipher suite or protocol version per connection. Only the
// members the project calls; the work is handed on to .NET's SslStream. Each TlsCipherSuite flag names the IANA suite
// of the same name in System.Net.Security.TlsCipherSuite; the grouped values are the sets SslValidator tells apart.
// Which suites and versions a probe can offer is bounded by the platform's TLS library (OpenSSL on Linux; Windows
// takes no per-connection suite list), so an offer the platform refuses counts as not available.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using SysTlsCipherSuite = System.Net.Security.TlsCipherSuite;

namespace Rebex.Net
{
    [Flags]
    public enum TlsCipherSuite : long
    {
        None = 0,
        TLS_RSA_EXPORT_WITH_RC4_40_MD5 = 1L << 0,
        TLS_RSA_EXPORT_WITH_DES40_CBC_SHA = 1L << 1,
        TLS_RSA_WITH_DES_CBC_SHA = 1L << 2,
        TLS_RSA_WITH_RC4_128_MD5 = 1L << 3,
        TLS_RSA_WITH_RC4_128_SHA = 1L << 4,
        TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA = 1L << 5,
        TLS_RSA_WITH_3DES_EDE_CBC_SHA = 1L << 6,
        TLS_DHE_RSA_WITH_DES_CBC_SHA = 1L << 7,
        TLS_DHE_DSS_WITH_DES_CBC_SHA = 1L << 8,
        TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA = 1L << 9,
        TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA = 1L << 10,
        TLS_DH_anon_WITH_RC4_128_MD5 = 1L << 11,
        TLS_DH_anon_WITH_DES_CBC_SHA = 1L << 12,
        TLS_RSA_WITH_AES_128_CBC_SHA = 1L << 13,
        TLS_RSA_WITH_AES_256_CBC_SHA = 1L << 14,
        TLS_DHE_DSS_WITH_AES_128_CBC_SHA = 1L << 15,
        TLS_DH_anon_WITH_3DES_EDE_CBC_SHA = 1L << 16,
        TLS_DH_anon_WITH_AES_128_CBC_SHA = 1L << 17,
        TLS_DH_anon_WITH_AES_256_CBC_SHA = 1L << 18,
        TLS_ECDHE_RSA_WITH_RC4_128_SHA = 1L << 19,
        TLS_ECDHE_ECDSA_WITH_RC4_128_SHA = 1L << 20,
        TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA = 1L << 21,
        TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA = 1L << 22,
        TLS_DHE_DSS_WITH_AES_256_CBC_SHA = 1L << 23,
        TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 = 1L << 24,
        TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 = 1L << 25,
        TLS_RSA_WITH_AES_128_CBC_SHA256 = 1L << 26,
        TLS_DHE_RSA_WITH_AES_128_CBC_SHA = 1L << 27,
        TLS_RSA_WITH_AES_256_CBC_SHA256 = 1L << 28,
        TLS_DHE_RSA_WITH_AES_256_CBC_SHA = 1L << 29,
        TLS_RSA_WITH_CAMELLIA_128_CBC_SHA = 1L << 30,
        TLS_RSA_WITH_CAMELLIA_256_CBC_SHA = 1L << 31,
        TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 = 1L << 32,
        TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 = 1L << 33,
        TLS_RSA_WITH_SEED_CBC_SHA = 1L << 34,
        TLS_RSA_WITH_NULL_SHA256 = 1L << 35,
        TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 = 1L << 36,
        TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 = 1L << 37,
        TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 = 1L << 38,
        TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 = 1L << 39,
        TLS_RSA_WITH_IDEA_CBC_SHA = 1L << 40,
        TLS_ECDHE_RSA_WITH_NULL_SHA = 1L << 41,
        TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 = 1L << 42,
        TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 = 1L << 43,
        TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 = 1L << 44,
        TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 = 1L << 45,
        TLS_RSA_WITH_AES_128_GCM_SHA256 = 1L << 46,
        TLS_RSA_WITH_AES_256_GCM_SHA384 = 1L << 47,
        TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA = 1L << 48,
        TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA = 1L << 49,
        TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA = 1L << 50,
        TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA = 1L << 51,
        TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 = 1L << 52,
        TLS_RSA_WITH_AES_128_CCM = 1L << 53,
        TLS_RSA_WITH_AES_256_CCM = 1L << 54,
        TLS_DHE_RSA_WITH_AES_128_CCM = 1L << 55,
        TLS_DHE_RSA_WITH_AES_256_CCM = 1L << 57,
        TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 = 1L << 58,
        TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 = 1L << 59,
        TLS_ECDHE_ECDSA_WITH_AES_128_CCM = 1L << 60,
        TLS_ECDHE_ECDSA_WITH_AES_256_CCM = 1L << 61,
        TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 = 1L << 62,
        /// <summary>NULL, export, RC4, DES and anonymous suites.</summary>
        Vulnerable = 2233385032127L,
        /// <summary>3DES, SEED, IDEA, Camellia and static-RSA or DSS key exchange suites.</summary>
        Weak = 212432653968960L,
        /// <summary>ECDHE suites with AES.</summary>
        Fast = 4236156359147520L,
        /// <summary>Forward-secret suites with AES or ChaCha20.</summary>
        Secure = 873483661670875136L,
        All = Vulnerable | Weak | Secure,
        /// <summary>AES-CCM suites, which few servers and clients enable.</summary>
        Uncommon = 8277616115106971648L,
    }

    public enum TlsSymmetricCipherSuite
    {
        TLS_AES_128_GCM_SHA256,
        TLS_AES_256_GCM_SHA384,
        TLS_CHACHA20_POLY1305_SHA256,
    }

    public enum TlsVersion
    {
        None,
        SSL30,
        TLS10,
        TLS11,
        TLS12,
        TLS13,
    }

    [Flags]
    public enum TlsEllipticCurve
    {
        /// <summary>Every curve the platform supports, which is what SslStream offers.</summary>
        All = -1,
    }

    /// <summary>Decides whether a server certificate is accepted during the handshake.</summary>
    public sealed class CertificateVerifier
    {
        private CertificateVerifier()
        {
        }

        /// <summary>Accepts any certificate, so a probe measures the handshake alone.</summary>
        public static CertificateVerifier AcceptAll { get; } = new();
    }

    public sealed class TlsParameters
    {
        internal SysTlsCipherSuite[] SymmetricSuites;

        /// <summary>None leaves the version to the platform's defaults; any other value pins that one version.</summary>
        public TlsVersion Version { get; set; }

        /// <summary>AcceptAll accepts every certificate; null validates it as .NET does by default.</summary>
        public CertificateVerifier CertificateVerifier { get; set; }

        /// <summary>The platform's TLS library keeps its own floor; this cannot lower it.</summary>
        public bool AllowVulnerableSuites { get; set; }

        /// <summary>None offers the platform's default suites; otherwise only the suites whose flags are set.</summary>
        public TlsCipherSuite AllowedSuites { get; set; }

        public TlsEllipticCurve AllowedCurves { get; set; } = TlsEllipticCurve.All;

        /// <summary>The TLS 1.3 suites to offer.</summary>
        public void SetSymmetricCipherSuites(TlsSymmetricCipherSuite[] suites) =>
            SymmetricSuites = suites.Select(s => Enum.Parse<SysTlsCipherSuite>(s.ToString())).ToArray();

        internal SslClientAuthenticationOptions ToOptions(string host)
        {
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = Version switch
                {
#pragma warning disable CS0618, SYSLIB0039 // the probes ask for the old versions on purpose
                    TlsVersion.SSL30 => SslProtocols.Ssl3,
                    TlsVersion.TLS10 => SslProtocols.Tls,
                    TlsVersion.TLS11 => SslProtocols.Tls11,
#pragma warning restore CS0618, SYSLIB0039
                    TlsVersion.TLS12 => SslProtocols.Tls12,
                    TlsVersion.TLS13 => SslProtocols.Tls13,
                    _ => SslProtocols.None,
                },
            };

            if (CertificateVerifier == CertificateVerifier.AcceptAll)
                options.RemoteCertificateValidationCallback = (_, _, _, _) => true;

            var suites = new List<SysTlsCipherSuite>(SymmetricSuites ?? []);
            foreach (var flag in Enum.GetValues<TlsCipherSuite>())
            {
                if (flag != TlsCipherSuite.None && long.IsPow2((long)flag) && AllowedSuites.HasFlag(flag))
                    suites.Add(Enum.Parse<SysTlsCipherSuite>(flag.ToString()));
            }

            if (suites.Count > 0)
                options.CipherSuitesPolicy = new CipherSuitesPolicy(suites);

            return options;
        }
    }

    /// <summary>The negotiated connection.</summary>
    public sealed class TlsCipher
    {
        internal TlsCipher(TlsProtocol protocol)
        {
            Protocol = protocol;
        }

        public TlsProtocol Protocol { get; }
    }

    /// <summary>A TCP connection on which Negotiate runs the TLS handshake as a client.</summary>
    public class TlsSocket : IDisposable
    {
        private TcpClient _client;
        private SslStream _stream;
        private string _host;

        public TlsParameters Parameters { get; } = new();

        public LogWriterBase LogWriter { get; set; }

        /// <summary>Milliseconds that connecting, sending or receiving may take.</summary>
        public int Timeout { get; set; } = 60000;

        public TlsCipher Cipher { get; private set; }

        public void Connect(string host, int port)
        {
            _host = host;
            _client = new TcpClient { SendTimeout = Timeout, ReceiveTimeout = Timeout };
            if (!_client.ConnectAsync(host, port).Wait(Timeout))
                throw new TimeoutException($"Connecting to {host}:{port} timed out.");
        }

        public void Negotiate()
        {
            _stream = new SslStream(_client.GetStream(), false);
            LogWriter?.Write(LogLevel.Info, "ClientHello was sent.");
            _stream.AuthenticateAsClient(Parameters.ToOptions(_host));
            LogWriter?.Write(LogLevel.Info, "ServerHello was received.");

            Cipher = new TlsCipher(_stream.SslProtocol switch
            {
#pragma warning disable CS0618, SYSLIB0039
                SslProtocols.Ssl3 => TlsProtocol.SSL30,
                SslProtocols.Tls => TlsProtocol.TLS10,
                SslProtocols.Tls11 => TlsProtocol.TLS11,
#pragma warning restore CS0618, SYSLIB0039
                SslProtocols.Tls12 => TlsProtocol.TLS12,
                SslProtocols.Tls13 => TlsProtocol.TLS13,
                _ => TlsProtocol.None,
            });
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Dispose();
        }
    }

    /// <summary>The client socket the TLS 1.3 probes use; it works as <see cref="TlsSocket"/> does.</summary>
    public class TlsClientSocket : TlsSocket
    {
    }
}
