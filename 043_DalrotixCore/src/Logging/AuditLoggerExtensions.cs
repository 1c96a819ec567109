/*
 * Writes Serilog audit events for a crawled URI, tagging each with the crawl id, URI hash and URL.
 * One static switch, off by default, gates both overloads for every caller, and Enable and Disable
 * flip it without locking. While it is off, or the logger is null, calls do nothing.
 */
using System;
using Serilog;
using Serilog.Core;

namespace Dalrotix.Core.Logging
{
    public static class AuditLoggerExtensions
    {
        public static void Enable()
        {
            _enabled = true;
        }
        
        public static void Disable()
        {
            _enabled = false;
        }

        private static bool _enabled = false;

        /// <summary>
        /// This attribute marks messageTemplate as a Serilog template, so analyzers can check args
        /// against its placeholders.
        /// </summary>
        [MessageTemplateFormatMethod("messageTemplate")]
        public static void AuditUri(this ILogger logger, long websiteAuditCrawlId, long uriHash, string url, string messageTemplate, params object[] args)
        {
            if (_enabled)
            {
                if (logger is not null)
                {
                    // Gated on Information and written at Information, so the event is kept
                    // whenever the check passes.
                    if (logger.IsEnabled(Serilog.Events.LogEventLevel.Information))
                    {
                        // Each ForContext call returns a new enriched logger and leaves the
                        // caller's logger unchanged, so the properties Audit, UriHash and Url
                        // exist only on this event.
                        logger.ForContext("Audit", websiteAuditCrawlId).ForContext("UriHash", uriHash)
                            .ForContext("Url", url).Information(messageTemplate, args);
                    }
                }
            }
        }

        [MessageTemplateFormatMethod("messageTemplate")]
        public static void AuditUri(this ILogger logger, long websiteAuditCrawlId, long uriHash, string url, Exception exception, string messageTemplate, params object[] args)
        {
            if (_enabled)
            {
                if (logger is not null)
                {
                    if (logger.IsEnabled(Serilog.Events.LogEventLevel.Information))
                    {
                        // Same path as the overload above, but the exception is attached to the
                        // event as its own field rather than formatted into the message.
                        logger.ForContext("Audit", websiteAuditCrawlId).ForContext("UriHash", uriHash)
                            .ForContext("Url", url).Information(exception, messageTemplate, args);
                    }
                }
            }
        }
        
    }
}
