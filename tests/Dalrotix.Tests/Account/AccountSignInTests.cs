using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Tests.Start;
using Xunit;

namespace Dalrotix.Tests.Account;

/// <summary>One started program for the sign-in tests (none of them leaves a state the others read).</summary>
public sealed class SignInHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before the first test of the class, so the null!
    /// value is never read.
    /// </summary>
    public DesktopHost Host { get; private set; } = null!;

    public async Task InitializeAsync() => Host = await DesktopHost.StartAsync();

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// Sign-in through AccountController (/Account/DesktopLogin) on the running program against the
/// licensing stand-in, which knows one account and grants no licence; the UI's JWT it hands back
/// opens the controllers behind SecretKeyPolicy.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class AccountSignInTests(SignInHostFixture fixture) : IClassFixture<SignInHostFixture>
{
    private DesktopHost Host => fixture.Host;

    [Fact]
    public async Task SigningInKeepsTheAccountAndItsTokenOpensAProtectedActionButNoLicence()
    {
        using var anonymous = new HttpClient { BaseAddress = new Uri(DesktopHost.BaseAddress) };
        // Without a token the settings action answers 401, so the success that follows comes from
        // signing in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("Settings/GetSettings")).StatusCode);

        var response = await Host.SignInAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.False(answer.RootElement.GetProperty("activated").GetBoolean());
        Assert.Equal("None", answer.RootElement.GetProperty("type").GetString());
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(answer.RootElement.GetProperty("token").GetString());
        Assert.Equal("false", jwt.Claims.First(c => c.Type == "hasLicense").Value);

        var settings = await Host.Http.GetFromJsonAsync<JsonElement>("Settings/GetSettings");
        Assert.Equal(DesktopHost.Email, settings.GetProperty("email").GetString());
        Assert.Equal(1, settings.GetProperty("userId").GetInt32());
        Assert.Equal("None", settings.GetProperty("licenseType").GetString());
        // Still 401 anonymously, so signing in did not open the action to callers without the
        // token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("Settings/GetSettings")).StatusCode);

        // GetFromJsonAsync throws on a non-success status, so this also asserts that the licence
        // action answers without a token.
        var licence = await anonymous.GetFromJsonAsync<JsonElement>("Account/CurrentSubscriptionLicense");
        Assert.Equal("None", licence.GetProperty("type").GetString());
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAsTheLicensingServiceRefusalWithNoToken()
    {
        using var client = new HttpClient { BaseAddress = new Uri(DesktopHost.BaseAddress) };

        var response = await client.PostAsJsonAsync("Account/DesktopLogin", new { email = DesktopHost.Email, password = "not the password" });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.DoesNotContain("token", await response.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
    }
}
