using Dalrotix.Core.Api.Handlers;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Dalrotix.Tests.Controllers;

// SecretKeyPolicy lets a desktop request without a bearer token through only on the paths of this
// list, so the sign-in screen can reach /Account/DesktopLogin while every other action stays shut.
public class DesktopPreLoginEndpointsTests
{
    [Theory]
    [InlineData("/Account/DesktopLogin")]
    [InlineData("/account/desktoplogin")]
    [InlineData("/Account/ResetPassword//")]
    public void Sign_in_paths_pass_in_any_case_and_with_trailing_slashes(string path)
    {
        Assert.True(DesktopPreLoginEndpoints.Allows(new PathString(path)));
    }

    [Theory]
    [InlineData("/Settings/GetSettings")]
    [InlineData("/Account/DesktopLogin/extra")]
    [InlineData("/Account")]
    [InlineData("/")]
    public void Other_paths_sub_paths_and_prefixes_are_refused(string path)
    {
        Assert.False(DesktopPreLoginEndpoints.Allows(new PathString(path)));
        Assert.False(DesktopPreLoginEndpoints.Allows(PathString.Empty));
    }
}
