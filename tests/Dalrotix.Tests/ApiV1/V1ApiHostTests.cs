/*
 * Drives the running desktop program over HTTP. SignedInHost starts one host per test class, signs
 * it in and disposes it afterwards, and the tests reuse its Http client, which carries the bearer
 * token. Anonymous clients stand in for callers with no credential. Raw TCP sockets hold requests
 * open to use up the instance's concurrency permits. The collection attribute keeps these tests
 * from running alongside other tests that start the program.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dalrotix.Tests.Start;
using Xunit;

namespace Dalrotix.Tests.ApiV1;

/// <summary>The desktop program signed in through /Account/DesktopLogin, shared by the V1 API tests.</summary>
public sealed class SignedInHost : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before any test of the class runs.
    /// </summary>
    public DesktopHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await DesktopHost.StartAsync();
        // A failed sign-in fails the fixture, so every test of the class fails instead of running
        // against an anonymous host.
        Assert.Equal(HttpStatusCode.OK, (await Host.SignInAsync()).StatusCode);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// The public V1 API (/api/v1, MapV1ApiEndpoints), the API-key endpoints and the OAuth token endpoint
/// as the desktop program serves them; the licensing stand-in grants no licence.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class V1ApiHostTests(SignedInHost fixture) : IClassFixture<SignedInHost>
{
    private readonly DesktopHost _host = fixture.Host;

    /// <summary>
    /// Parses any JSON body, not only problem details; the credential test also reads the created
    /// credential with it.
    /// </summary>
    private static async Task<JsonElement> ProblemAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task A_request_without_a_credential_or_with_an_unknown_api_key_is_refused_as_unauthenticated()
    {
        // Unlike the host's client, this one has no default Authorization header, so its requests
        // carry no credential.
        using var anonymous = new HttpClient { BaseAddress = new Uri(DesktopHost.BaseAddress) };
        var none = await anonymous.GetAsync("api/v1/projects");
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal("invalid_credentials", (await ProblemAsync(none)).GetProperty("error_code").GetString());

        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/projects");
        // The unknown key is also refused with 401, and the reason is carried in the
        // WWW-Authenticate header.
        request.Headers.Add("X-Api-Key", "sk_unknownkey_0000000000000000000000000000");
        var unknown = await anonymous.SendAsync(request);
        Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
        Assert.Contains("invalid_credentials", unknown.Headers.WwwAuthenticate.ToString());
    }

    [Fact]
    public async Task A_signed_in_user_without_a_licence_is_refused_key_creation_and_project_listing_with_the_licence_reason()
    {
        var create = await _host.Http.PostAsJsonAsync("api/v1/auth/api-keys", new { name = "ci", scopes = new[] { "projects:read" } });
        var projects = await _host.Http.GetAsync("api/v1/projects");

        // Both requests pass authentication as the signed-in user and are refused with 403, with
        // the licence reason in detail.
        foreach (var refused in new[] { create, projects })
        {
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            var problem = await ProblemAsync(refused);
            Assert.Equal("The API is not enabled for this licence.", problem.GetProperty("detail").GetString());
        }
    }

    [Fact]
    public async Task Past_the_instance_concurrency_limit_a_request_is_refused_until_the_held_ones_end()
    {
        // Requests whose bodies never arrive hold the four in-flight permits.
        var token = _host.Http.DefaultRequestHeaders.Authorization!.Parameter;
        async Task<TcpClient> HoldAsync()
        {
            // Each socket sends headers announcing a 100-byte body but only its first byte, so the
            // server keeps waiting for the rest.
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, 10401);
            var head = $"POST /api/v1/auth/api-keys HTTP/1.1\r\nHost: 127.0.0.1:10401\r\nAuthorization: Bearer {token}\r\n"
                + "Content-Type: application/json\r\nContent-Length: 100\r\n\r\n{";
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(head));
            return client;
        }

        var held = new List<TcpClient>();
        try
        {
            for (var i = 0; i < 4; i++)
            {
                held.Add(await HoldAsync());
            }

            // Polls for up to 15 s; if 429 never comes, the loop ends on the last response and the
            // assertions below fail on it.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            HttpResponseMessage refused;
            while ((refused = await _host.Http.GetAsync("api/v1/projects")).StatusCode != HttpStatusCode.TooManyRequests && DateTime.UtcNow < deadline)
            {
                // A held request that lost its permit to this poll was answered: hold another instead.
                for (var i = 0; i < held.Count; i++)
                {
                    // Available counts bytes already received on the socket, so any byte means the
                    // server has answered that held request.
                    if (held[i].Available > 0)
                    {
                        held[i].Dispose();
                        held[i] = await HoldAsync();
                    }
                }

                await Task.Delay(100);
            }

            var problem = await ProblemAsync(refused);
            Assert.Equal("rate_limited", problem.GetProperty("error_code").GetString());
            Assert.Equal("The request was rate limited.", problem.GetProperty("detail").GetString());
        }
        finally
        {
            // Closing the sockets ends the held requests and frees their permits.
            held.ForEach(client => client.Dispose());
        }

        // Once released, the listing returns to its licence refusal, 403; PollAsync waits until no
        // 429 comes back.
        Assert.Equal(HttpStatusCode.Forbidden, (await PollAsync(response => response.StatusCode != HttpStatusCode.TooManyRequests)).StatusCode);
    }

    private async Task<HttpResponseMessage> PollAsync(Func<HttpResponseMessage, bool> until)
    {
        // Returns the first response the predicate accepts, or the last one once 15 s have passed,
        // so the caller's assertion reports the actual status.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var response = await _host.Http.GetAsync("api/v1/projects");
            if (until(response) || DateTime.UtcNow > deadline)
            {
                return response;
            }

            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task The_discovered_token_endpoint_answers_device_code_grants_per_OpenIddict_for_a_credential_made_on_the_desktop()
    {
        // The token endpoint is taken from the discovery document rather than built by hand, so
        // the test follows what the server advertises.
        var discovery = JsonDocument.Parse(await _host.Http.GetStringAsync(".well-known/openid-configuration")).RootElement;
        Assert.Contains("urn:ietf:params:oauth:grant-type:device_code", discovery.GetProperty("grant_types_supported").EnumerateArray().Select(e => e.GetString()));
        var tokenEndpoint = discovery.GetProperty("token_endpoint").GetString()!;

        // The created credential's JSON holds the client id under summary and the secret in
        // plaintextSecret; the listing must then contain that client id.
        var created = await _host.Http.PostAsJsonAsync("internal/mcp-credentials", new { displayName = "ci" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var credential = await ProblemAsync(created);
        var clientId = credential.GetProperty("summary").GetProperty("clientId").GetString()!;
        Assert.Contains(clientId, await _host.Http.GetStringAsync("internal/mcp-credentials"));

        async Task<(HttpStatusCode, string?)> DeviceCodeGrantAsync(Dictionary<string, string> form)
        {
            // A client without the host's bearer token posts to the absolute token endpoint;
            // grant_type is added to every form.
            using var anonymous = new HttpClient();
            form["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code";
            var response = await anonymous.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form));
            return (response.StatusCode, (await ProblemAsync(response)).GetProperty("error").GetString());
        }

        // Without device_code the grant gives 400 invalid_request; an unknown client gives 401
        // invalid_client; a real client and secret with a device code never issued give 400
        // invalid_grant.
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_request"), await DeviceCodeGrantAsync(new() { ["client_id"] = clientId }));
        Assert.Equal((HttpStatusCode.Unauthorized, "invalid_client"), await DeviceCodeGrantAsync(new() { ["client_id"] = "unknown-client", ["device_code"] = "not-issued" }));
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_grant"), await DeviceCodeGrantAsync(new()
        {
            ["client_id"] = clientId,
            ["client_secret"] = credential.GetProperty("plaintextSecret").GetString()!,
            ["device_code"] = "not-issued",
        }));
    }
}
