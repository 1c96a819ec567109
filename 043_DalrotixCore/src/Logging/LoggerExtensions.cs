/*
 * Logs Error events with a website audit crawl's WebsiteAuditId, crawl Id and URL attached as
 * properties, with or without an exception. A null logger makes each call a no-op. With a non-null
 * logger the crawl must not be null, because its members are read to build the context.
 */
using Serilog;
using Serilog.Core;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Logging;

public static class LoggerExtensions
{
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void AuditError(
        this ILogger? logger,
        WebsiteAuditCrawl websiteAuditCrawl,
        Exception? exception,
        string? message,
        params object[]? propertyValues)
    {
        // Each ForContext call returns an enriched logger, and the caller's logger stays
        // unchanged.
        logger?
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("URL", websiteAuditCrawl.Url)
            .Error(exception, message!, propertyValues!);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void AuditError(
        this ILogger? logger,
        WebsiteAuditCrawl websiteAuditCrawl,
        string? message,
        params object[]? propertyValues)
    {
        logger?
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("URL", websiteAuditCrawl.Url)
            .Error(message!, propertyValues!);
    }
}
