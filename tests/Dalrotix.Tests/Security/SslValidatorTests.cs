/*
 * Checks SslValidator.Check against an in-process TLS server on a loopback port. The server offers
 * TLS 1.2 and 1.3, only the cipher suites it is given, and a freshly made self-signed localhost
 * certificate. The test compares per-suite availability, class and protocol version, then protocol
 * availability, the summary flags and the recorded certificate fields. The validator's
 * configuration is a DispatchProxy that answers a user agent and default values for everything
 * else.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalrotix.Core.Security;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Xunit;

namespace Dalrotix.Tests.Security;

public sealed class SslValidatorTests
{
    [Fact]
    public async Task Probes_each_suite_and_version_and_records_the_certificate()
    {
        // The server takes TLS 1.2 with one forward-secret suite and one static-RSA CBC suite, and TLS 1.3.
        using var server = new LoopbackTlsServer(
            TlsCipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
            TlsCipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA,
            TlsCipherSuite.TLS_AES_128_GCM_SHA256);
        using var validator = new SslValidator(Config());

        // Check runs on a pool thread while the server's accept loop answers each probe.
        var result = await Task.Run(() => validator.Check(new Uri($"https://127.0.0.1:{server.Port}/")));

        Assert.Null(result.Error);
        CipherSuite Suite(string name) => result.CipherSuites.Single(c => c.Name == name);
        Assert.True(Suite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256").Available);
        Assert.Equal("Secure", Suite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256").Type);
        Assert.Equal("TLS 1.2", Suite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256").ProtocolVersion);
        Assert.True(Suite("TLS_RSA_WITH_AES_128_CBC_SHA").Available);
        Assert.Equal("Weak", Suite("TLS_RSA_WITH_AES_128_CBC_SHA").Type);
        // Suites the server was not given are reported unavailable.
        Assert.False(Suite("TLS_RSA_WITH_AES_256_CBC_SHA").Available);
        Assert.True(Suite("TLS_AES_128_GCM_SHA256").Available);
        Assert.False(Suite("TLS_AES_256_GCM_SHA384").Available);
        // The single static-RSA CBC suite rated Weak is enough to make HasWeakCiphers and
        // HasSslIssues true.
        Assert.True(result.HasWeakCiphers);
        Assert.False(result.HasVulnerableCiphers);
        Assert.True(result.HasSslIssues);

        Assert.True(result.Protocols.Single(p => p.Name == "TLS 1.2").Available);
        Assert.True(result.Protocols.Single(p => p.Name == "TLS 1.3").Available);
        Assert.True(result.HasSecureProtocols);

        // Self-signed, and named for localhost rather than the address asked for.
        var certificate = Assert.Single(result.Certificates);
        Assert.Equal("localhost", certificate.CommonName);
        Assert.Equal("localhost", certificate.AlternativeNames);
        // Key is the 2048-bit RSA size chosen in LoopbackTlsServer.
        Assert.Equal(2048, certificate.Key);
        Assert.False(result.HasCertificateValid);
    }

    private static IWebRequesterConfig Config()
    {
        return DispatchProxy.Create<IWebRequesterConfig, ConfigProxy>();
    }

    public class ConfigProxy : DispatchProxy
    {
        /// <summary>
        /// Only the UserAgentString getter gets a real answer. Value-type members get their default
        /// (false for bool, 0 for int), while reference types and void get null.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.Name == "get_UserAgentString" ? "Dalrotix-Test"
            : targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType)
            : null;
    }

    /// <summary>Answers TLS handshakes on 127.0.0.1 with a self-signed localhost certificate and the given suites.</summary>
    private sealed class LoopbackTlsServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;
        private readonly CipherSuitesPolicy _policy;

        public LoopbackTlsServer(params TlsCipherSuite[] suites)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Reloading from a PFX export gives _certificate its own copy of the private key,
            // independent of created and key, which are disposed when the constructor ends.
            _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            // CipherSuitesPolicy is unsupported on Windows and throws
            // PlatformNotSupportedException there.
            _policy = new CipherSuitesPolicy(suites);
            _listener.Start();
            // The accept loop runs unawaited for the server's whole lifetime.
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Dispose stops the listener, which makes the pending accept throw and ends
                    // the loop.
                    return;
                }

                // Each connection is served unawaited, so concurrent probes are handled in
                // parallel.
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            await using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    // A client offering only suites or versions outside the policy fails the
                    // handshake here, which the catch absorbs.
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _certificate,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        CipherSuitesPolicy = _policy,
                    });
                    // A minimal HTTP response with Connection: close follows a successful
                    // handshake.
                    await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                }
                catch (Exception)
                {
                    // a refused offer ends the connection
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _certificate.Dispose();
        }
    }
}
