// Stand-in for the HTTPS request part of the paid Rebex library (Rebex.Net: HttpRequestCreator, HttpRequest,
// HttpResponse, Proxy and the certificate-validation event), which the SSL/TLS check uses to see the server's
// certificate chain, and whose response HttpRequestHttpWebResponseWrapper reads. Only the members the project
// calls; the work is handed on to .NET's HttpClientHandler.
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
    public enum ProxyType
    {
        None,
        HttpConnect,
    }

    public enum ProxyAuthentication
    {
        Basic,
        Ntlm,
    }

    public sealed class Proxy
    {
        public Proxy(ProxyType proxyType, string host, int port)
        {
            ProxyType = proxyType;
            Host = host;
            Port = port;
        }

        public ProxyType ProxyType { get; }
        public string Host { get; }
        public int Port { get; }
        public NetworkCredential Credentials { get; set; }
        public ProxyAuthentication AuthenticationMethod { get; set; } = ProxyAuthentication.Basic;

        /// <summary>Without credentials, NTLM signs in as the current Windows user.</summary>
        internal IWebProxy ToWebProxy() => new WebProxy(Host, Port)
        {
            Credentials = Credentials,
            UseDefaultCredentials = Credentials == null && AuthenticationMethod == ProxyAuthentication.Ntlm,
        };
    }

    public sealed class HttpRequestSettings
    {
        /// <summary>What to answer when a server asks for a client certificate.</summary>
        public CertificateRequestHandler SslClientCertificateRequestHandler { get; set; }
    }

    public sealed class SslCertificateValidationEventArgs : EventArgs
    {
        internal SslCertificateValidationEventArgs(string serverName, CertificateChain certificateChain)
        {
            ServerName = serverName;
            CertificateChain = certificateChain;
        }

        public string ServerName { get; }
        public CertificateChain CertificateChain { get; }
        internal bool Accepted { get; private set; }

        public void Accept() => Accepted = true;

        public void Reject() => Accepted = false;
    }

    /// <summary>Creates requests that share its proxy, settings and certificate-validation handlers.</summary>
    public sealed class HttpRequestCreator
    {
        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;

        public HttpRequestSettings Settings { get; } = new();

        public Proxy Proxy { get; set; }

        public HttpRequest Create(Uri uri) => new(this, uri);

        /// <summary>With no handler, the certificate must pass .NET's own validation.</summary>
        internal bool Validate(string host, X509Certificate2 certificate, X509Chain chain, bool valid)
        {
            var handler = ValidatingCertificate;
            if (handler == null)
                return valid;

            var certificates = chain?.ChainElements.Count > 0
                ? chain.ChainElements.Select(e => (Certificate)new X509Certificate2(e.Certificate)).ToList()
                : [(Certificate)new X509Certificate2(certificate)];
            var args = new SslCertificateValidationEventArgs(host, new CertificateChain(certificates));
            handler(this, args);
            return args.Accepted;
        }
    }

    public sealed class HttpRequest
    {
        private readonly HttpRequestCreator _creator;
        private readonly Uri _uri;

        internal HttpRequest(HttpRequestCreator creator, Uri uri)
        {
            _creator = creator;
            _uri = uri;
        }

        public bool KeepAlive { get; set; } = true;
        public bool AllowAutoRedirect { get; set; } = true;
        public WebHeaderCollection Headers { get; } = new();
        public string Accept { get; set; }

        /// <summary>Milliseconds the whole request may take.</summary>
        public int Timeout { get; set; } = 100000;

        /// <summary>Sends a GET; a failed connection or a rejected certificate throws WebException.</summary>
        public WebResponse GetResponse()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = AllowAutoRedirect,
                UseProxy = _creator.Proxy != null,
                Proxy = _creator.Proxy?.ToWebProxy(),
                ClientCertificateOptions = _creator.Settings.SslClientCertificateRequestHandler == CertificateRequestHandler.StoreSearch
                    ? ClientCertificateOption.Automatic
                    : ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    _creator.Validate(message.RequestUri!.Host, certificate, chain, errors == System.Net.Security.SslPolicyErrors.None),
            };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(Timeout) };

            var message = new HttpRequestMessage(HttpMethod.Get, _uri);
            message.Headers.ConnectionClose = !KeepAlive;
            if (Accept != null)
                message.Headers.TryAddWithoutValidation("Accept", Accept);
            foreach (var name in Headers.AllKeys)
            {
                if (string.Equals(name, "Host", StringComparison.OrdinalIgnoreCase))
                    message.Headers.Host = Headers[name];
                else
                    message.Headers.TryAddWithoutValidation(name, Headers[name]);
            }

            try
            {
                return new HttpResponse(client, client.Send(message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                client.Dispose();
                throw new WebException(ex.Message, ex);
            }
        }
    }

    public sealed class HttpResponse : WebResponse
    {
        private readonly HttpClient _client;
        private readonly HttpResponseMessage _response;

        internal HttpResponse(HttpClient client, HttpResponseMessage response)
        {
            _client = client;
            _response = response;
        }

        public int StatusCode => (int)_response.StatusCode;
        public string StatusDescription => _response.ReasonPhrase;
        public string CharacterSet => _response.Content.Headers.ContentType?.CharSet;
        public string ContentEncoding => string.Join(", ", _response.Content.Headers.ContentEncoding);
        public string Method => _response.RequestMessage?.Method.Method;
        public Version ProtocolVersion => _response.Version;
        public string Server => _response.Headers.Server.ToString();
        public override string ContentType => _response.Content.Headers.ContentType?.ToString();
        public override long ContentLength => _response.Content.Headers.ContentLength ?? -1;
        public override Uri ResponseUri => _response.RequestMessage?.RequestUri;

        /// <summary>The response and content headers, one entry per name with its values joined.</summary>
        public override WebHeaderCollection Headers
        {
            get
            {
                var headers = new WebHeaderCollection();
                foreach (var header in _response.Headers.Concat(_response.Content.Headers))
                    headers.Add(header.Key, string.Join(", ", header.Value));
                return headers;
            }
        }

        public override void Close()
        {
            _response.Dispose();
            _client.Dispose();
        }
    }
}
