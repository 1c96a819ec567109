using Dalrotix.Core.Api.Handlers;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Dalrotix.Tests.Controllers;

// SecretKeyPolicy lets a desktop request without a bearer token through only on the paths of this
// list, so the sign-in screen can reach /Account/DesktopLogin while every other action stays shut.
public class DesktopPreLoginEndpointsTests
{
    [Theory]
    [InlineData("/account/desktoplogin")]
    [InlineData("/Account/ResetPassword//")]
    public void Sign_in_paths_pass_in_any_case_and_with_trailing_slashes(string path)
    {
        Assert.True(DesktopPreLoginEndpoints.Allows(new PathString(path)));
    }

    [Fact]
    public void A_sub_path_of_a_listed_path_and_no_path_are_refused()
    {
        Assert.False(DesktopPreLoginEndpoints.Allows(new PathString("/Account/DesktopLogin/extra")));
        Assert.False(DesktopPreLoginEndpoints.Allows(PathString.Empty));
    }
}
