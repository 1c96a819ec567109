using Riok.Mapperly.Abstractions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.Mappers;

[Mapper]
public partial class WebsiteAuditMappers
{
    // Without deep cloning, Mapperly hands a same-type source back as it is.
    public partial WebsiteAuditCrawlSettings WebsiteAuditCrawlSettings(WebsiteAuditCrawlSettings settings);

    public partial PreAuditResults PreAuditResults(PreAuditResults preAuditResults);

    public partial WebsiteAnalysis WebsiteAnalyzerResultsToWebsiteAnalysis(WebsiteAnalyzerResults preAuditResults);
}
