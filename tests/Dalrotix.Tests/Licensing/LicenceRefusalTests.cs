/*
 * Registers the licensing client the way the desktop does, with AddDesktopApiClient, points it at
 * a local licence server from LicenseServerStandIn, and checks how each kind of refusal arrives.
 * Validation and activation answered false come back as successful results whose value is false. A
 * trial refusal is a failed result carrying status 403 and the server's message. A report check
 * succeeds, with a value saying an upgrade is needed.
 */
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.Licensing.Desktop.Api.Client.Abstractions;
using Dalrotix.Licensing.Desktop.Api.Client.DependencyInjection;
using Dalrotix.Stubs.LicenseServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalrotix.Tests.Licensing;

/// <summary>
/// The licence checks through the program's licensing client, registered as the desktop registers it,
/// against the licence server stand-in on 127.0.0.1, which never grants a licence.
/// </summary>
public class LicenceRefusalTests
{
    /// <summary>
    /// Each call gets a fresh server and service provider, both disposed once the call's task
    /// completes, so no client state carries between tests.
    /// </summary>
    private static async Task<T> WithClientAsync<T>(Func<IDesktopApiClient, Task<T>> call)
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        var services = new ServiceCollection();
        services.AddDesktopApiClient(server.BaseAddress.ToString());
        await using var provider = services.BuildServiceProvider();
        return await call(provider.GetRequiredService<IDesktopApiClient>());
    }

    [Fact]
    public async Task Licence_is_neither_valid_nor_activated()
    {
        var request = new LicenseValidationRequest(1, 42, "machine-id", "machine-name");

        // Both calls run against the same server inside one WithClientAsync, and their results
        // come back as a tuple.
        var (valid, activated) = await WithClientAsync(async client =>
            (await client.IsSubscriptionLicenseValidAsync(request), await client.ActivateSubscriptionLicenseAsync(request)));

        Assert.True(valid.IsSuccess);
        Assert.False(valid.Value);
        Assert.True(activated.IsSuccess);
        Assert.False(activated.Value);
    }

    [Fact]
    public async Task Trial_licence_is_refused_as_a_failed_result()
    {
        var trial = await WithClientAsync(client =>
            client.FetchTrialSubscriptionLicenseAsync(new AccountMachineRequest(1, "machine-id", "machine-name")));

        Assert.False(trial.IsSuccess);
        Assert.Equal(403, trial.StatusCode);
        Assert.Null(trial.Value);
        Assert.Contains("grants no licences", trial.Error);
    }

    [Fact]
    public async Task Report_view_needs_an_upgrade()
    {
        var view = await WithClientAsync(client =>
            client.CanViewReportAsync(new LicensedReportRequest { UserId = 1, SubscriptionLicenseId = 42 }));

        Assert.True(view.IsSuccess);
        Assert.False(view.Value!.CanViewReport);
        Assert.True(view.Value.UpgradeRequired);
    }
}
