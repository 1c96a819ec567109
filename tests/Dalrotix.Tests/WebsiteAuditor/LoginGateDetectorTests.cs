/*
 * Parses small forms inside a full HTML page with full-document options and runs LoginGateDetector
 * on the result. Each test checks the protection type reported from the page's password fields and
 * text inputs, and from its landing URL.
 */
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;
using Dalrotix.HtmlParser.Abstractions;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class LoginGateDetectorTests
{
    private static LoginGateDetection Detect(string body, string landingUrl)
    {
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml($"<html><head><title>Welcome</title></head><body>{body}</body></html>");
        return new LoginGateDetector(Serilog.Core.Logger.None).Detect(documents.HtmlDocument, landingUrl);
    }

    [Fact]
    public void UsernameAndPasswordOnLoginRouteIsLoginForm()
    {
        // A text field plus exactly one password field on a /login URL is classed as a login form.
        var detection = Detect("<form><input name='user'><input type='password' name='pw'></form>", "https://example.com/login");

        Assert.True(detection.IsLoginProtected);
        Assert.Equal(LoginProtectionType.LoginForm, detection.ProtectionType);
    }

    [Fact]
    public void LonePasswordFieldStaysPasswordFieldEvenOnLoginRoute()
    {
        // A single password field with no other input is reported as PasswordField, even though
        // the URL is a login route.
        var detection = Detect("<form><input type='password' name='pw'></form>", "https://example.com/login");

        Assert.True(detection.IsLoginProtected);
        Assert.Equal(LoginProtectionType.PasswordField, detection.ProtectionType);
    }

    [Fact]
    public void TwoPasswordFieldsAreNoLoginGate()
    {
        // Two password fields, as a sign-up form with a confirmation field has, are not treated as
        // a login gate.
        var detection = Detect("<form><input name='user'><input type='password'><input type='password'></form>", "https://example.com/register");

        Assert.False(detection.IsLoginProtected);
        Assert.Equal(LoginProtectionType.None, detection.ProtectionType);
    }
}
