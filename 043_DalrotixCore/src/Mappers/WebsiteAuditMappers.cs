using Riok.Mapperly.Abstractions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class WebsiteAuditMappers
{
    /// <summary>
    /// SitemapUrls is not copied into the new settings object.
    /// </summary>
    [MapperIgnoreSource(nameof(WebsiteAuditor.WebsiteAuditCrawlSettings.SitemapUrls))]
    public partial WebsiteAuditCrawlSettings WebsiteAuditCrawlSettings(WebsiteAuditCrawlSettings settings);

    /// <summary>
    /// The www and subdomain probe results, platform detection, lifecycle dates, project id and
    /// history are all skipped. The copy therefore keeps only the other pre-audit fields.
    /// </summary>
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.IsNotFoundForWwwSubDomain))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.IsNotFoundForWwwSubDomainAndCustom))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.WwwSubDomainResolves))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.NonWwwSubDomainResolves))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.SubDomainRedirectsToSubDomain))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.SubDomainRedirectsToNonSubDomain))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.IsHeadSupported))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.Platform))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.IsCustomNotFound200))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.InconsistentNotFoundStatus))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.Created))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.Deleted))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.ProjectId))]
    [MapperIgnoreSource(nameof(WebsiteAuditor.PreAudit.PreAuditResults.History))]
    public partial PreAuditResults PreAuditResults(PreAuditResults preAuditResults);

    /// <summary>
    /// The target's project id, dates and platform and 404 detection fields are left unset by this
    /// mapping, so the caller must fill them. Total4XX and InspectionStatus on the source are not
    /// carried over.
    /// </summary>
    [MapperIgnoreSource(nameof(WebsiteAnalyzerResults.Total4XX))]
    [MapperIgnoreSource(nameof(WebsiteAnalyzerResults.InspectionStatus))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.ProjectId))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.ModifiedDate))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.CreatedDate))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.IsHeadSupported))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.Platform))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.IsCustomNotFound200))]
    [MapperIgnoreTarget(nameof(WebsiteAnalysis.InconsistentNotFoundStatus))]
    public partial WebsiteAnalysis WebsiteAnalyzerResultsToWebsiteAnalysis(WebsiteAnalyzerResults preAuditResults);
}
