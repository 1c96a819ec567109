using System.Reflection;
namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

/// <summary>
/// Values here override the defaults taken from configuration.
/// </summary>
public interface IApplicationBuilderWebOptions
{
    public string ApiSecretKey { get; }
    /// <summary>
    /// Override default host
    /// </summary>
    public string Host { get; }
    /// <summary>
    /// Override default port
    /// </summary>
    public int Port { get; }
    public bool IsDebugging { get; }

    /// <summary>
    /// Controllers are discovered only in these assemblies.
    /// </summary>
    public List<Assembly> ControllersAssemblies { get; set; }
}
