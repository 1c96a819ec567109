using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// Tests that take the machine-wide single-instance lock (/tmp/dalrotix.desktop.single.sock) or
/// the desktop's fixed ports 10401/10443 run one after another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class SingleInstanceCollection
{
    public const string Name = "Desktop single instance";
}
