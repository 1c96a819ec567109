using Dalrotix.Tests.Start;
using Xunit;

namespace Dalrotix.Tests.ReportsHost;

[Collection(SingleInstanceCollection.Name)]
public class ProbeTmp
{
    [Fact]
    public async Task Probe()
    {
        if (Environment.GetEnvironmentVariable("R5PROBE") != "1") return;
        var c = new TwoCrawlsHost();
        await c.InitializeAsync();
        File.WriteAllText("/tmp/r5probe.txt", $"{c.Host.Http.DefaultRequestHeaders.Authorization}\n{c.Host.DataHome.FullName}\n{c.Host.Process.Id}\n{c.FirstCrawlId} {c.SecondCrawlId}\n");
        await Task.Delay(TimeSpan.FromMinutes(40));
        await c.DisposeAsync();
    }
}
