/*
 * Abstract base for update steps that holds the main database session, the process database
 * session and the crawl being updated, leaving the work to each subclass's Update.
 */
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Updates;

public abstract class BaseUpdate
{
    /// <summary>
    /// Protected, so only subclasses can construct it.
    /// </summary>
    protected BaseUpdate(
        IMainDatabaseSession mainDatabaseSession,
        ProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        MainDatabaseSession = mainDatabaseSession;
        ProcessDatabaseSession = processDatabaseSession;
        WebsiteAuditCrawl = websiteAuditCrawl;
    }

    public abstract bool Update();

    public IMainDatabaseSession MainDatabaseSession { get; }
    public ProcessDatabaseSession ProcessDatabaseSession { get; }
    public WebsiteAuditCrawl WebsiteAuditCrawl { get; }
}
