using System.Collections.Generic;
using System.Reflection;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure
{
    /// <summary>
    /// Host, port and API key for the embedded web server.
    /// </summary>
    public interface IApplicationBuilderWebOptions
    {
        string ApiSecretKey { get; }
        string Host { get; }
        int Port { get; }
        bool IsDebugging { get; }
        List<Assembly> ControllersAssemblies { get; set; }

        /// <summary>
        /// When set, the embedded MVC Kestrel server binds to this TCP port instead of
        /// <see cref="Port"/>. Use <c>0</c> to let the operating system pick a free port.
        /// When null, <see cref="Port"/> is used as configured (legacy behaviour).
        /// </summary>
        int? KestrelPortOverride { get; }
    }
}
