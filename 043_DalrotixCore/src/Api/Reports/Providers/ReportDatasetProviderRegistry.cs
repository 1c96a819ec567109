using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Name → <see cref="IReportDatasetProvider"/> lookup. Built at DI time from
/// <c>IEnumerable&lt;IReportDatasetProvider&gt;</c>. Thread-safe.
/// </summary>
public sealed class ReportDatasetProviderRegistry
{
    private readonly Dictionary<string, IReportDatasetProvider> _byName;

    public ReportDatasetProviderRegistry(IEnumerable<IReportDatasetProvider> providers)
    {
        // Names are case-sensitive, and two providers with the same Name make construction throw.
        _byName = providers.ToDictionary(p => p.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Names of all registered providers. Used by the manifest validator
    /// to reject manifests that reference unknown providers.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredNames => _byName.Keys;

    /// <summary>
    /// On an unknown provider, methods is an empty array, never null.
    /// </summary>
    public bool TryGetSupportedMethods(string providerName, out IReadOnlyCollection<string> methods)
    {
        if (_byName.TryGetValue(providerName, out var p))
        {
            methods = p.SupportedMethods;
            return true;
        }

        methods = Array.Empty<string>();
        return false;
    }

    /// <summary>
    /// Unknown provider names throw here; unknown methods are rejected by the provider itself.
    /// </summary>
    public object Invoke(string providerName, string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object> args, CancellationToken ct)
    {
        if (!_byName.TryGetValue(providerName, out var p))
        {
            throw new InvalidOperationException($"Unknown dataset provider '{providerName}'.");
        }

        return p.Invoke(method, crawl, args, ct);
    }
}
