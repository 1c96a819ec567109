using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// Tests that take the machine-wide single-instance lock (/tmp/dalrotix.desktop.single.sock), the
/// desktop's fixed ports 10401/10443, or replace the program's static service provider run one after
/// another, apart from the other tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SingleInstanceCollection
{
    public const string Name = "Desktop single instance";
}
