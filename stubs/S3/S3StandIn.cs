// Stand-in for an S3-compatible object store (Amazon S3, MinIO), which cannot be had here. It answers
// the path-style requests the Minio SDK sends for Dalrotix.Minio.Client.MinioApiClient as
// S3Helper.TestWriteAccessAsync, S3Exporter (AutoS3ExportsProcess) and
// WebsiteAuditorController.GetS3BucketList/TestS3Access use it: ListBuckets, GetBucketLocation,
// HeadBucket, PutObject and DeleteObject; anything else answers 501 NotImplemented.
// Buckets are the sub-folders of the folder it is started with, objects are files in them.
// It listens on 127.0.0.1 only. Access: the Credential in the AWS4-HMAC-SHA256 Authorization header
// must name the access key it was started with (else 403 InvalidAccessKeyId) and the signature must
// be the SigV4 signature of the request's method, path, query and signed headers under its secret key
// (else 403 SignatureDoesNotMatch); the payload itself is not hashed again, nor are dates checked.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalrotix.Stubs.S3;

public sealed class S3StandIn : IAsyncDisposable
{
    private static readonly XNamespace S3 = "http://s3.amazonaws.com/doc/2006-03-01/";

    private readonly WebApplication _app;
    private readonly string _root;
    private readonly string _accessKey;
    private readonly string _secretKey;

    private S3StandIn(WebApplication app, string root, string accessKey, string secretKey)
    {
        _app = app;
        _root = root;
        _accessKey = accessKey;
        _secretKey = secretKey;
    }

    /// <summary>"127.0.0.1:port", the form MinioApiClientOptions.Endpoint takes.</summary>
    public string Endpoint { get; private set; } = "";

    /// <summary>Starts the stand-in on 127.0.0.1 (port 0 picks a free port), storing buckets under root.</summary>
    public static async Task<S3StandIn> StartAsync(string root, string accessKey, string secretKey, int port = 0)
    {
        Directory.CreateDirectory(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var standIn = new S3StandIn(app, root, accessKey, secretKey);
        app.Run(standIn.HandleAsync);

        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        standIn.Endpoint = new Uri(address).Authority;
        return standIn;
    }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var rawTarget = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var authError = CheckAuthorization(request, rawTarget);
        if (authError is not null)
        {
            await ErrorAsync(context, 403, authError, "The request was not signed with the stand-in's access key and secret key.");
            return;
        }

        var path = Uri.UnescapeDataString(request.Path.Value!.TrimStart('/'));
        var slash = path.IndexOf('/');
        var bucket = slash < 0 ? path : path[..slash];
        var key = slash < 0 ? "" : path[(slash + 1)..];
        var bucketPath = Path.Combine(_root, bucket);

        if (bucket.Length == 0 && HttpMethods.IsGet(request.Method))
        {
            var buckets = new DirectoryInfo(_root).GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal)
                .Select(d => new XElement(S3 + "Bucket",
                    new XElement(S3 + "Name", d.Name),
                    new XElement(S3 + "CreationDate", d.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))));
            await XmlAsync(context, new XElement(S3 + "ListAllMyBucketsResult",
                new XElement(S3 + "Owner", new XElement(S3 + "ID", _accessKey), new XElement(S3 + "DisplayName", _accessKey)),
                new XElement(S3 + "Buckets", buckets)));
            return;
        }

        if (bucket.Length == 0 || !Directory.Exists(bucketPath))
        {
            await ErrorAsync(context, 404, "NoSuchBucket", "The specified bucket does not exist.");
            return;
        }

        if (key.Length == 0 && HttpMethods.IsHead(request.Method))
        {
            return;
        }

        if (key.Length == 0 && HttpMethods.IsGet(request.Method) && request.Query.ContainsKey("location"))
        {
            // An empty LocationConstraint is us-east-1.
            await XmlAsync(context, new XElement(S3 + "LocationConstraint"));
            return;
        }

        var objectPath = Path.Combine(bucketPath, key);
        if (key.Length > 0 && HttpMethods.IsPut(request.Method))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(objectPath)!);
            await using (var file = File.Create(objectPath))
            {
                await request.Body.CopyToAsync(file);
            }

            await using var stored = File.OpenRead(objectPath);
            context.Response.Headers.ETag = "\"" + Convert.ToHexStringLower(await MD5.HashDataAsync(stored)) + "\"";
            return;
        }

        if (key.Length > 0 && HttpMethods.IsDelete(request.Method))
        {
            // S3 answers 204 whether or not the object was there.
            File.Delete(objectPath);
            context.Response.StatusCode = 204;
            return;
        }

        await ErrorAsync(context, 501, "NotImplemented", "The S3 stand-in does not implement this operation.");
    }

    /// <summary>Returns the S3 error code that refuses the request, or null when it is signed with the stand-in's keys.</summary>
    private string? CheckAuthorization(HttpRequest request, string rawTarget)
    {
        // AWS4-HMAC-SHA256 Credential=KEY/20240101/us-east-1/s3/aws4_request, SignedHeaders=host;x-amz-date, Signature=hex
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("AWS4-HMAC-SHA256 ", StringComparison.Ordinal))
        {
            return "AccessDenied";
        }

        var parts = authorization["AWS4-HMAC-SHA256 ".Length..].Split(',', StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        if (!parts.TryGetValue("Credential", out var credential) || !parts.TryGetValue("SignedHeaders", out var signedHeaders) ||
            !parts.TryGetValue("Signature", out var signature))
        {
            return "AccessDenied";
        }

        var scope = credential.Split('/', 2);
        if (scope.Length < 2 || scope[0] != _accessKey)
        {
            return "InvalidAccessKeyId";
        }

        var q = rawTarget.IndexOf('?');
        var query = q >= 0 ? rawTarget[(q + 1)..] : "";
        var canonicalQuery = string.Join('&', query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Contains('=') ? p : p + "=").Order(StringComparer.Ordinal));
        var canonicalHeaders = string.Concat(signedHeaders.Split(';')
            .Select(h => h + ":" + request.Headers[h].ToString().Trim() + "\n"));
        var canonicalRequest = string.Join('\n', request.Method, q >= 0 ? rawTarget[..q] : rawTarget, canonicalQuery,
            canonicalHeaders, signedHeaders, request.Headers["x-amz-content-sha256"].ToString());
        var stringToSign = string.Join('\n', "AWS4-HMAC-SHA256", request.Headers["x-amz-date"].ToString(), scope[1],
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));

        var signingKey = Encoding.UTF8.GetBytes("AWS4" + _secretKey);
        foreach (var element in scope[1].Split('/'))
        {
            signingKey = HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(element));
        }

        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));
        return expected == signature ? null : "SignatureDoesNotMatch";
    }

    private static async Task ErrorAsync(HttpContext context, int statusCode, string code, string message)
    {
        context.Response.StatusCode = statusCode;
        if (!HttpMethods.IsHead(context.Request.Method))
        {
            await XmlAsync(context, new XElement("Error", new XElement("Code", code), new XElement("Message", message),
                new XElement("Resource", context.Request.Path.Value), new XElement("RequestId", context.TraceIdentifier)));
        }
    }

    private static Task XmlAsync(HttpContext context, XElement body)
    {
        context.Response.ContentType = "application/xml";
        return context.Response.WriteAsync(new XDocument(new XDeclaration("1.0", "UTF-8", null), body).Declaration + body.ToString(SaveOptions.DisableFormatting));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
