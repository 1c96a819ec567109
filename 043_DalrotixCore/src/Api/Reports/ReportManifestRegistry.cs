using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Source of truth for the per-report manifests consumed by <see cref="ReportJsonBuilder"/>.
///
/// Manifests are embedded JSON resources under <c>Api/Reports/Manifests/{report}.json</c>;
/// the cross-cutting wire contract lives in <c>_schema.json</c>.
///
/// The report slug is derived from the resource filename; if the embedded <c>report</c>
/// property disagrees with the filename the registry refuses to start, which prevents
/// silently broken manifests shipping.
/// </summary>
public sealed class ReportManifestRegistry
{
    private const string ManifestPrefix = "Dalrotix.Core.Api.Reports.Manifests.";
    private const string ManifestSuffix = ".json";
    private const string SchemaStem = "_schema";

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly Dictionary<string, ReportManifest> _manifests;
    private readonly System.Lazy<IReadOnlyList<ReportInfo>> _list;
    private readonly System.Lazy<IReadOnlyList<ReportInfo>> _allReports;
    private readonly DescriptionResolver _descriptionResolver;

    public ReportManifestRegistry(DescriptionResolver descriptionResolver)
    {
        _descriptionResolver = descriptionResolver;
        // Manifests load eagerly, so a bad manifest fails at construction rather than on first
        // use.
        _manifests = LoadManifests();
        // The lists are built lazily once and cached, so DescriptionResolver results are fixed
        // after first access.
        _list = new System.Lazy<IReadOnlyList<ReportInfo>>(() => BuildList(includeExcluded: false));
        _allReports = new System.Lazy<IReadOnlyList<ReportInfo>>(() => BuildList(includeExcluded: true));
    }

    /// <summary>
    /// Reports that appear in the default list — every report whose manifest does not set
    /// <c>ExcludeFromList</c>. Any hidden report is still reachable by its slug via <see cref="TryGet"/> /
    /// <see cref="AllReports"/>.
    /// </summary>
    public IReadOnlyList<ReportInfo> ListReports() => _list.Value;

    /// <summary>
    /// Every registered report — the <see cref="ListReports"/> set plus the reports excluded from it.
    /// </summary>
    public IReadOnlyList<ReportInfo> AllReports() => _allReports.Value;

    public bool TryGet(string report, out ReportManifest manifest)
        => _manifests.TryGetValue(report, out manifest!);

    public ReportManifest Get(string report)
    {
        if (!_manifests.TryGetValue(report, out var m))
            throw new ArgumentException($"Unknown report slug '{report}'. Call ListReports() to discover valid slugs.", nameof(report));
        return m;
    }

    /// <summary>
    /// All known report slugs (regardless of availability). Used by
    /// <see cref="ReportJsonFileStore.PruneStale"/>.
    /// </summary>
    public IEnumerable<string> KnownSlugs => AllReports().Select(r => r.Report);

    private IReadOnlyList<ReportInfo> BuildList(bool includeExcluded)
    {
        var rows = new List<ReportInfo>(_manifests.Count);
        foreach (var (slug, manifest) in _manifests)
        {
            if (!includeExcluded && manifest.ExcludeFromList) continue;
            var resolved = _descriptionResolver.Resolve(manifest);
            // Title from the manifest, description via DescriptionResolver.
            rows.Add(new ReportInfo(slug, manifest.Title, resolved));
        }
        // Ordinal sorting by slug gives a stable order that does not depend on culture or on
        // resource enumeration order.
        return rows.OrderBy(r => r.Report, StringComparer.Ordinal).ToList();
    }

    private static Dictionary<string, ReportManifest> LoadManifests()
    {
        var result = new Dictionary<string, ReportManifest>(StringComparer.Ordinal);
        var assembly = typeof(ReportManifestRegistry).Assembly;

        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            if (!resourceName.StartsWith(ManifestPrefix, StringComparison.Ordinal)) continue;
            if (!resourceName.EndsWith(ManifestSuffix, StringComparison.Ordinal)) continue;

            // Resource filename stem == report slug ({prefix}{slug}.json).
            var slug = resourceName.Substring(ManifestPrefix.Length, resourceName.Length - ManifestPrefix.Length - ManifestSuffix.Length);
            if (string.Equals(slug, SchemaStem, StringComparison.Ordinal)) continue;
            // Any other underscore-prefixed resource is a shared document, not a report.
            if (slug.StartsWith('_')) continue; // _-prefixed shared docs

            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Embedded manifest resource '{resourceName}' returned a null stream.");
            var manifest = JsonSerializer.Deserialize<ReportManifest>(stream, ReadOptions)
                ?? throw new InvalidOperationException($"Embedded manifest resource '{resourceName}' deserialised to null.");

            // The ordinal comparison means a difference in case alone also stops startup.
            if (!string.Equals(manifest.Report, slug, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Manifest filename stem '{slug}' does not match its 'report' field '{manifest.Report}'.");
            }

            // A duplicate is only possible through the report field, since resource names are
            // unique.
            if (result.ContainsKey(manifest.Report))
            {
                throw new InvalidOperationException(
                    $"Duplicate manifest for report slug '{manifest.Report}' (resource '{resourceName}').");
            }

            result[manifest.Report] = manifest;
        }
        return result;
    }
}
