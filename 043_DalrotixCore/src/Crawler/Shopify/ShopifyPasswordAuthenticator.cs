/*
 * Signs in to a password-protected Shopify storefront by POSTing the storefront password form to
 * /password. It treats only a 3xx response as acceptance and pulls the _shopify_essential value
 * out of Set-Cookie. That value is seeded into the shared CookieJar for the audit start host, so
 * requests made later through that jar can carry it. Every failure becomes a ShopifyAuthResult
 * with a readable reason instead of an exception. PasswordUri chooses the target URL, upgrading to
 * https unless the start is already https or points at a loopback host.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;

namespace Dalrotix.Core.Crawler.Shopify;

internal static class ShopifyPasswordAuthenticator
{
    public const string ShopifyEssentialCookieName = "_shopify_essential";
    private const string PasswordPath = "/password";
    private const string FormType = "storefront_password";
    /// <summary>
    /// The value is already percent-encoded, so it goes into the body as-is and does not pass
    /// through UrlEncode.
    /// </summary>
    private const string Utf8Checkmark = "%E2%9C%93";
    /// <summary>
    /// The pattern captures the value up to the next semicolon, for example "a=1;
    /// _shopify_essential=XYZ; path=/" gives "XYZ". The \b stops a name such as
    /// "x_shopify_essential" from matching, and only the first occurrence is used.
    /// </summary>
    private static readonly Regex ShopifyEssentialRegex = new(
        @"\b_shopify_essential=([^;]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool AppliesTo(string startUrl, string? password)
    {
        // A password made only of whitespace counts as no password.
        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        return Uri.TryCreate(startUrl, UriKind.Absolute, out _);
    }

    internal static Uri PasswordUri(Uri startUri, Func<string, bool>? isLocalHost = null)
    {
        if (startUri.Scheme == Uri.UriSchemeHttps || (isLocalHost ?? IsLocalHost)(startUri.Host))
        {
            return new UriBuilder(startUri.Scheme, startUri.Host, startUri.Port, PasswordPath).Uri;
        }

        return new UriBuilder(Uri.UriSchemeHttps, startUri.Host) { Path = PasswordPath }.Uri;
    }

    private static bool IsLocalHost(string host)
    {
        try
        {
            // A literal IP address skips DNS. An empty address list, or a lookup that throws,
            // counts as not local, which leads to the https upgrade.
            var addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : Dns.GetHostAddresses(host);

            return addresses.Length != 0 && addresses.All(IPAddress.IsLoopback);
        }
        catch (Exception exception) when (exception is SocketException or ArgumentException)
        {
            return false;
        }
    }

    public static ShopifyAuthResult Authenticate(
        string startUrl,
        string password,
        IWebRequesterConfig config,
        ILogger logger)
    {
        if (!Uri.TryCreate(startUrl, UriKind.Absolute, out var startUri))
        {
            return ShopifyAuthResult.Fail("Audit start URL is not a valid absolute URL");
        }

        var passwordUrl = PasswordUri(startUri);

        // Only the password is URL-encoded; the other two fields are constants already safe for a
        // form body.
        var body = $"form_type={FormType}&utf8={Utf8Checkmark}&password={System.Web.HttpUtility.UrlEncode(password)}";

        logger.Information("Authenticating against {Url}", passwordUrl);

        HttpRequestHttpWebResponseWrapper? response;
        try
        {
            response = HttpRequester.Post(passwordUrl, config, body, null, null);
        }
        catch (Exception exception)
        {
            logger.Error(exception, "POST to {Url} threw", passwordUrl);
            return ShopifyAuthResult.Fail(
                "Shopify password POST threw: " + exception.GetType().Name + ": " + exception.Message);
        }

        if (response is null)
        {
            return ShopifyAuthResult.Fail("Shopify password POST returned no response");
        }

        if (response.Exception is not null)
        {
            logger.Warning(response.Exception, "POST to {Url} failed", passwordUrl);
            return ShopifyAuthResult.Fail("Shopify password POST failed: " + response.Exception.Message);
        }

        var status = (int)response.StatusCode;
        // Headers can be null, in which case setCookie is null and cookie extraction fails below.
        var setCookie = response.Headers?["Set-Cookie"];

        // An accepted password answers with a redirect; a 2xx means the form was re-rendered.
        if (status is < 300 or >= 400)
        {
            var reason = status is >= 200 and < 300
                ? $"Shopify password rejected by /password (status {status} — the form was re-rendered)"
                : $"Shopify /password returned unexpected status {status}";
            logger.Warning(
                "Shopify password gate returned an unexpected status {StatusCode} for {Url}",
                status,
                passwordUrl);
            return ShopifyAuthResult.Fail(reason);
        }

        // A redirect without the cookie still fails, because without it later requests would stay
        // behind the gate.
        if (!TryExtractShopifyEssential(setCookie, out var cookieValue))
        {
            logger.Warning(
                "Auth succeeded (status {Status}) but no {Cookie} cookie was returned",
                status,
                ShopifyEssentialCookieName);
            return ShopifyAuthResult.Fail(
                $"Shopify accepted the password (status {status}) but did not return a {ShopifyEssentialCookieName} cookie");
        }

        // The cookie is seeded for the start URI, not passwordUrl, so after an http-to-https
        // upgrade it is still stored for the start host and scheme.
        SeedCookieJar(startUri, cookieValue);
        logger.Information(
            "Seeded {Cookie} into CookieJar for {Host} (status {Status})",
            ShopifyEssentialCookieName,
            startUri.Host,
            status);

        return ShopifyAuthResult.Ok();
    }

    internal static bool TryExtractShopifyEssential(string? setCookieHeader, out string value)
    {
        // The value is empty on every path that returns false.
        value = string.Empty;

        if (string.IsNullOrEmpty(setCookieHeader))
        {
            return false;
        }

        var match = ShopifyEssentialRegex.Match(setCookieHeader);
        if (!match.Success)
        {
            return false;
        }

        value = match.Groups[1].Value.Trim();
        // A captured value that is only whitespace trims to empty and returns false.
        return value.Length > 0;
    }

    internal static void SeedCookieJar(Uri startUri, string cookieValue)
    {
        // Secure is set only when the start URI is https, so an http start still sends the cookie.
        var cookie = new Cookie(ShopifyEssentialCookieName, cookieValue, path: "/", domain: startUri.Host)
        {
            Secure = startUri.Scheme == Uri.UriSchemeHttps,
            HttpOnly = true,
        };

        CookieJar.AddCookies(startUri, new CookieCollection { cookie });
    }
}

/// <summary>
/// FailureReason is an empty string on success and carries the message on failure.
/// </summary>
public readonly record struct ShopifyAuthResult(bool Succeeded, string FailureReason)
{
    public static ShopifyAuthResult Ok() => new(true, string.Empty);

    public static ShopifyAuthResult Fail(string reason) => new(false, reason);
}
