/*
 * Serves report listings and report bodies for finished audits. Both public methods first load the
 * crawl for the audit id and reject any crawl whose status is not Finished, so report work only
 * proceeds against a finished crawl. Listing passes the active license to the builder and maps
 * each result to a summary. Fetching asks the builder for a stored or newly built JSON snapshot,
 * deserializes it into an envelope and maps that to the response. Builder exceptions are
 * translated into this service's not-found exceptions.
 */
using System.Text.Json;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;
using Dalrotix.Api.Abstractions.V1.Reports.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Audits.Mappers;
using Dalrotix.Api.Core.Reports.Mappers;
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Api.Reports.Models;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Reports;

public sealed class ReportService : IReportService
{
    /// <summary>
    /// Property names must match case-sensitively, and the dataset converter takes part in
    /// deserializing the snapshot envelope.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeReadOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        Converters = { new ReportDatasetJsonConverter() }
    };

    private readonly IReportJsonBuilder _builder;
    private readonly IReportCrawlAccessor _crawlAccessor;

    public ReportService(IReportJsonBuilder builder, IReportCrawlAccessor crawlAccessor)
    {
        _builder = builder;
        _crawlAccessor = crawlAccessor;
    }

    public IReadOnlyList<ReportSummaryResponse> List(ListReportsRequest request)
    {
        var websiteAuditCrawl = LoadCrawlOrThrow(request.AuditId);
        GuardFinished(request.AuditId, websiteAuditCrawl);

        var license = _crawlAccessor.GetActiveLicense();
        var reports = _builder.ListReports(websiteAuditCrawl, license);

        return reports.Select(info => info.ToSummaryResponse()).ToList();
    }

    public async Task<ReportResponse> GetReportAsync(GetReportRequest request, CancellationToken cancellationToken)
    {
        var websiteAuditCrawl = LoadCrawlOrThrow(request.AuditId);
        GuardFinished(request.AuditId, websiteAuditCrawl);

        JsonDocument snapshot;
        try
        {
            snapshot = await _builder.GetOrBuildAsync(request.AuditId, request.Slug, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // Builder argument errors and unavailable reports both surface as a missing report for
            // this slug.
            throw new ReportNotFoundException(request.Slug);
        }
        catch (ReportNotAvailableException)
        {
            throw new ReportNotFoundException(request.Slug);
        }
        catch (InvalidOperationException)
        {
            // Crawl vanished between the guard and the build (delete in another
            // request).
            throw new AuditNotFoundException(request.AuditId);
        }

        // The snapshot is disposed when this block ends, after the envelope has been read and
        // mapped to the response.
        using (snapshot)
        {
            var envelope = snapshot.Deserialize<ReportJsonDocument>(EnvelopeReadOptions)
                ?? throw new InvalidOperationException(
                    $"Report '{request.Slug}' for audit '{request.AuditId}' produced an empty snapshot.");

            return envelope.ToResponse();
        }
    }

    /// <summary>
    /// Any InvalidOperationException from the accessor is reported as an unknown audit.
    /// </summary>
    private WebsiteAuditCrawl LoadCrawlOrThrow(string auditId)
    {
        try
        {
            return _crawlAccessor.LoadCrawl(auditId);
        }
        catch (InvalidOperationException)
        {
            throw new AuditNotFoundException(auditId);
        }
    }

    /// <summary>
    /// Throws for every status other than Finished, translating the internal status into the API
    /// vocabulary for the error.
    /// </summary>
    private static void GuardFinished(string auditId, WebsiteAuditCrawl crawl)
    {
        if (crawl.Status != WebsiteAuditorStatus.Finished)
        {
            throw new AuditNotFinishedException(auditId, AuditStatusMap.ToApi(crawl.Status));
        }
    }
}
