using Riok.Mapperly.Abstractions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class WebsiteAuditMappers
{
    // The ignore lists named members that none of these classes has (and Mapperly without deep
    // cloning hands a same-type source back as it is, so they left nothing out).
    public partial WebsiteAuditCrawlSettings WebsiteAuditCrawlSettings(WebsiteAuditCrawlSettings settings);

    public partial PreAuditResults PreAuditResults(PreAuditResults preAuditResults);

    public partial WebsiteAnalysis WebsiteAnalyzerResultsToWebsiteAnalysis(WebsiteAnalyzerResults preAuditResults);
}
