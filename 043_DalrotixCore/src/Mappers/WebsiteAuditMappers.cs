using Riok.Mapperly.Abstractions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.Mappers;

// Deep copies: callers change the copy (crawl settings, pre-audit results) and keep the audit's own.
[Mapper(UseDeepCloning = true)]
public partial class WebsiteAuditMappers
{
    // Member-for-member: the ignore lists named members that none of these classes has.
    public partial WebsiteAuditCrawlSettings WebsiteAuditCrawlSettings(WebsiteAuditCrawlSettings settings);

    public partial PreAuditResults PreAuditResults(PreAuditResults preAuditResults);

    public partial WebsiteAnalysis WebsiteAnalyzerResultsToWebsiteAnalysis(WebsiteAnalyzerResults preAuditResults);
}
