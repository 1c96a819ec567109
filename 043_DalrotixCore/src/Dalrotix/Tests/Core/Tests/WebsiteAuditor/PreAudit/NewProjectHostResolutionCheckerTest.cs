/*
 * Checks how ResolveFailure classifies a Chrome navigation error. Each test builds a response that
 * holds only a ChromeNavigationErrorException whose message starts with a Chrome error code. It
 * then checks the outcome, the user-facing description and the NavigationError code that come
 * back.
 */
using FluentAssertions;
using NUnit.Framework;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;

#nullable enable

namespace Dalrotix.Tests.Core.Tests.WebsiteAuditor.PreAudit;

[TestFixture]
public class NewProjectHostResolutionCheckerTest
{
    /// <summary>
    /// A connection-reset code maps to ConnectionReset. The code is kept in NavigationError and
    /// repeated in brackets at the end of the description.
    /// </summary>
    [Test]
    public void ShouldReturnConnectionResetForChromeErrorCode()
    {
        // The response carries only the exception, so ResolveFailure returns at its exception
        // branch and never reads the entries or UrlEntry.
        var response = new ChromeSessionResponse(null!)
        {
            Exception = new ChromeNavigationErrorException("ERR_CONNECTION_RESET: This site can't be reached. The connection was closed.")
        };

        var failure = NewProjectHostResolutionChecker.ResolveFailure(response);

        failure.Should().NotBeNull();
        failure!.Outcome.Should().Be(HostResolutionOutcome.ConnectionReset);
        failure.Description.Should().Be("The site closed the connection before returning a response (ERR_CONNECTION_RESET).");
        failure.NavigationError.Should().Be("ERR_CONNECTION_RESET");
    }

    /// <summary>
    /// A code that is not a connection reset, here a failed name lookup, falls through to the
    /// generic Unreachable outcome with the "could not load" wording.
    /// </summary>
    [Test]
    public void ShouldReturnUnreachableForOtherChromeErrorCode()
    {
        var response = new ChromeSessionResponse(null!)
        {
            Exception = new ChromeNavigationErrorException("ERR_NAME_NOT_RESOLVED: This site can't be reached. Check if there is a typo in unknown.invalid.")
        };

        var failure = NewProjectHostResolutionChecker.ResolveFailure(response);

        failure.Should().NotBeNull();
        failure!.Outcome.Should().Be(HostResolutionOutcome.Unreachable);
        failure.Description.Should().Be("Chrome could not load the URL (ERR_NAME_NOT_RESOLVED).");
        failure.NavigationError.Should().Be("ERR_NAME_NOT_RESOLVED");
    }

    /// <summary>
    /// A proxy tunnel failure also ends up as Unreachable, and its own code, not a generic one, is
    /// what appears in both the description and NavigationError.
    /// </summary>
    [Test]
    public void ShouldReturnUnreachableForProxyErrorLosingErrorCodeToNavigationFailed()
    {
        var response = new ChromeSessionResponse(null!)
        {
            Exception = new ChromeNavigationErrorException("ERR_TUNNEL_CONNECTION_FAILED: This site can't be reached. The webpage you are trying to open cannot be accessed without internet.")
        };

        var failure = NewProjectHostResolutionChecker.ResolveFailure(response);

        failure.Should().NotBeNull();
        failure!.Outcome.Should().Be(HostResolutionOutcome.Unreachable);
        failure.Description.Should().Be("Chrome could not load the URL (ERR_TUNNEL_CONNECTION_FAILED).");
        failure.NavigationError.Should().Be("ERR_TUNNEL_CONNECTION_FAILED");
    }
}
