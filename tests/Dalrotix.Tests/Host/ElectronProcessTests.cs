using Dalrotix.Core.Electron;
using Xunit;

namespace Dalrotix.Tests.Host;

/// <summary>
/// Where ElectronProcess looks for the Electron executable when it runs outside the app bundle.
/// </summary>
public sealed class ElectronProcessTests
{
    [Fact]
    public void Outside_the_bundle_the_tool_path_is_the_ui_folder_beside_the_app()
    {
        var process = new ElectronProcess();

        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), process.ToolPath);
    }
}
