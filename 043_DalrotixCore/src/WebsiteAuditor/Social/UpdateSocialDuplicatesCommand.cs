using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Runs the analysis of duplicate Open Graph and X card text, where social analysis is switched on.
/// </summary>
public sealed class UpdateSocialDuplicatesCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Passed through to SocialDuplicateCounts.Update unchanged.
    /// </summary>
    private readonly bool _partitionByHreflang;

    public UpdateSocialDuplicatesCommand(bool partitionByHreflang, Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _partitionByHreflang = partitionByHreflang;
    }

    /// <summary>Runs this analysis for the given crawl, in its own process.</summary>
    /// <returns>True where the analysis ran.</returns>
    public static bool RunFor(WebsiteAuditCrawlSettings settings, IProcessDatabaseSession session,
        bool partitionByHreflang, Action<string, int, int, int> message, CancellationToken cancellationToken)
    {
        // Nothing runs unless both the SEO audit and the social analysis are switched on.
        if (!IsEnabled(settings))
        {
            // False tells the caller no process was started, so no session command was queued.
            return false;
        }

        session.ExecuteCommand(new UpdateSocialDuplicatesCommand(partitionByHreflang, message, cancellationToken));
        return true;
    }

    /// <summary>
    /// The same condition SocialImages.Run checks, so both social passes switch on and off
    /// together.
    /// </summary>
    public static bool IsEnabled(WebsiteAuditCrawlSettings settings) => settings.DoSeoAudit && settings.DoSocial;

    public override void Execute(IDatabaseSession databaseSession)
    {
        SendMessage("Analysing duplicate Open Graph and X card text", 0, 1);

        // The update runs through the base class's Execute, within the connection and transaction
        // it supplies.
        Execute(databaseSession, (connection, transaction) =>
            SocialDuplicateCounts.Update(connection, transaction, _partitionByHreflang));

        SendMessage("Analysed duplicate Open Graph and X card text", 1, 1);
    }
}
