/*
 * Brings a stored audit crawl up to date and rebuilds its hint statistics history. Update migrates
 * the process database and rewrites the main database record only for crawls audited with a
 * previous version, then always runs the history rebuild. The rebuild loads completed crawls of
 * the same website, fills PreviousHintStatistics, writes statistics snapshots and per-metric
 * series to the process database, and saves the crawl to both databases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Commands;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Json;
using Dalrotix.Monitoring;

namespace Dalrotix.Core.WebsiteAuditor.Updates;

public class WebsiteAuditCrawlUpdater
{
    readonly ILogger _logger;

    public WebsiteAuditCrawlUpdater(
        ILogger logger,
        IMainDatabaseSession mainDatabaseSession,
        ProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        _logger = logger.ForContext(this.GetType());
        MainDatabaseSession = mainDatabaseSession;
        ProcessDatabaseSession = processDatabaseSession;
        WebsiteAuditCrawl = websiteAuditCrawl;
    }

    public IMainDatabaseSession MainDatabaseSession { get; }
    public ProcessDatabaseSession ProcessDatabaseSession { get; }
    public WebsiteAuditCrawl WebsiteAuditCrawl { get; }

    /// <summary>
    /// True only when WasAuditedWithPreviousVersion reports an older audit version, which is what
    /// triggers migration in Update.
    /// </summary>
    public bool NeedsUpdating()
    {
        // If we need to do some checking like this, add it to the list of WebsiteAuditCrawl Updater checks
        if (WebsiteAuditCrawl.WasAuditedWithPreviousVersion())
        {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Any exception from migration, saving or the history rebuild is logged with the crawl Id and
    /// not rethrown, so the caller carries on as if the update finished.
    /// </summary>
    public void Update(bool reauditingFailedUrls = false)
    {
        try
        {
            if (NeedsUpdating())
            {
                var builder = new SqliteConnectionStringBuilder(
                    ProcessDatabaseSession.ConnectionString ?? string.Empty);

                _logger.Information(
                    "Migrating Audit {WebsiteAuditCrawlId} to {Major}.{Minor}.{Build}. {DataSource}",
                    WebsiteAuditCrawl.Id,
                    WebsiteAuditCrawl.VersionMajor,
                    WebsiteAuditCrawl.VersionMinor,
                    WebsiteAuditCrawl.VersionBuild,
                    builder.DataSource);

                // Migration runs first, so the main database record is only rewritten once Migrate
                // has returned without throwing.
                ProcessDatabaseSession.Migrate();
                WebsiteAuditCrawl.Serialize();

                // Update the ApplicationVersion in the MainDatabase
                MainDatabaseSession.ExecuteCommand(
                    new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));
            }

            // Runs whether or not migration happened; its own guard decides whether the history is
            // rebuilt.
            UpdateHistoricalHintStatisticsData(WebsiteAuditCrawl.Id);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error updating website audit crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
        }
    }
    
    // If we do this, we need to clear out historic data as well
    public void ResetPreviousHistoricHintStatisticsDataWhenReauditingFailedUrls()
    {
        // Only acts while ReAuditFailedUrls is set; the flag is cleared and saved, so a second
        // call does nothing. Stored hint statistics and previous statistics are dropped and the
        // exports folder is removed.
        if (WebsiteAuditCrawl.ReAuditFailedUrls)
        {
            WebsiteAuditCrawl.ReAuditFailedUrls = false;
            ProcessDatabaseSession.ExecuteCommand(new DeleteHintStatisticsDataCommand());
            WebsiteAuditCrawl.PreviousHintStatistics = null;
            WebsiteAuditCrawl.SerializedPreviousHintStatistics = null;
            WebsiteAuditCrawl.Serialize();

            MainDatabaseSession.ExecuteCommand(
                new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl, reauditingFailedUrls: true));
            
            FolderCleanup.TryDelete(
                Path.Combine(WebsiteAuditCrawl.DataDirectoryPath, "exports"),
                nameof(ResetPreviousHistoricHintStatisticsDataWhenReauditingFailedUrls),
                StaticServiceProvider.Common.DalrotixConfig.IsCloud,
                _logger);
        }
    }

    /// <summary>
    /// Rebuilds unless the process database already holds more than one historical statistics item;
    /// force skips that check. Example: with 0 or 1 stored items the history is rebuilt, with 2 it
    /// returns at once.
    /// </summary>
    public void UpdateHistoricalHintStatisticsData(long websiteAuditCrawlId, bool force = false)
    {
        var retrievedHintStatisticsDataItems =
            ProcessDatabaseSession.Query(new FetchWebsiteAuditCrawlHistoricalHintStatisticsQuery());

        if (!force && retrievedHintStatisticsDataItems.Count > 1)
        {
            return;
        }
        
        var completedWebsites = GetPreviouslyCompletedAudits();
        // Other completed crawls, newest Id first; when there are none, nothing is written, not
        // even this crawl's own history.
        var previouslyCompletedAudits = completedWebsites.Where(a => a.Id != websiteAuditCrawlId).OrderByDescending(a => a.Id)
            .ToList();
        
        if (previouslyCompletedAudits.Count > 0)
        {
            // Filled only when still empty, from the highest-Id crawl and only if it has
            // serialized statistics, keeping the object and its JSON in step.
            if (string.IsNullOrEmpty(WebsiteAuditCrawl.SerializedPreviousHintStatistics))
            {
                var previousCompletedWebsite = previouslyCompletedAudits.FirstOrDefault();
                if (previousCompletedWebsite != null)
                {
                    if (!string.IsNullOrEmpty(previousCompletedWebsite.SerializedHintStatistics))
                    {
                        WebsiteAuditCrawl.PreviousHintStatistics = previousCompletedWebsite.HintStatistics;
                        WebsiteAuditCrawl.SerializedPreviousHintStatistics =
                            previousCompletedWebsite.SerializedHintStatistics;
                    }
                }
            }

            // Gets the unfiltered list, so this crawl's own entry, when present, also feeds the
            // history.
            BuildHistoricalHintStaticsFromPreviouslyCompleteAudits(completedWebsites);
            // Saved to the main database, then to the process database after the command's static
            // Serialize; the build step does the same pair of writes.
            WebsiteAuditCrawl.Serialize();

            MainDatabaseSession.ExecuteCommand(
                new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));

            UpdateWebsiteAuditCrawlWithIdCommand.Serialize(WebsiteAuditCrawl);
            ProcessDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl));
        }
    }

    /// <summary>
    /// Builds one statistics snapshot per completed crawl finished no later than this one, plus one
    /// for this crawl when it is not in that list; an unfinished crawl counts as finishing now.
    /// </summary>
    void BuildHistoricalHintStaticsFromPreviouslyCompleteAudits(List<WebsiteAuditCrawl> completedWebsites)
    {
        var hintStatisticsDataList = new List<HintStatisticsData>();
        var finished = WebsiteAuditCrawl.Finished ?? DateTime.Now;

        if (completedWebsites.All(w => w.Id != WebsiteAuditCrawl.Id))
        {
            AddHintStatisticsData(
                WebsiteAuditCrawl, 
                hintStatisticsDataList, 
                WebsiteAuditCrawl.HintStatistics);
        }

        var validCompletedWebsites =
            completedWebsites.Where(w => w.Finished.HasValue && w.Finished <= finished);
        foreach (var website in validCompletedWebsites)
        {
            AddHintStatisticsData(
                website,
                hintStatisticsDataList,
                website.HintStatistics);
        }

        WebsiteAuditCrawl.Serialize();

        MainDatabaseSession.ExecuteCommand(
            new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));

        UpdateWebsiteAuditCrawlWithIdCommand.Serialize(WebsiteAuditCrawl);
        ProcessDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl));

        // Snapshots of this crawl are not inserted, but the full list still drives the history.
        // Example: for crawl 10 with completed crawls 7 and 8, rows for 7 and 8 are inserted and
        // the series span 7, 8 and 10.
        if (hintStatisticsDataList.Count > 0)
        {
            var validHintStatisticItems = hintStatisticsDataList.Where(h => h.WebsiteAuditCrawlId != WebsiteAuditCrawl.Id).ToList();
            ProcessDatabaseSession.ExecuteCommand(
                new InsertHintStatisticsDataCommand(validHintStatisticItems));

            AddHistoricalHintData(hintStatisticsDataList);
        }
    }

    /// <summary>
    /// Stores both the statistics object and its JSON; CreatedDate and UnixDate come from the same
    /// value, Finished or the current time for an unfinished crawl.
    /// </summary>
    static void AddHintStatisticsData(
        WebsiteAuditCrawl websiteAuditCrawl,
        List<HintStatisticsData> hintStatisticsDataList,
        HintStatistics hintStatistics)
    {
        var created = websiteAuditCrawl.Finished ?? DateTime.Now;
        var hintStatisticsData = new HintStatisticsData
        {
            CreatedDate = created,
            SerializedHintStatistics = JsonHelper.Serialize(hintStatistics),
            HintStatistics = hintStatistics,
            WebsiteAuditId = websiteAuditCrawl.WebsiteAuditId,
            WebsiteAuditCrawlId = websiteAuditCrawl.Id,
            UnixDate = created.ToEpochTime()
        };
        
        hintStatisticsDataList.Add(hintStatisticsData);
    }

    /// <summary>
    /// Turns the snapshots into one series per HintStatistics property: each public property in
    /// ordinal name order, except Id, WebsiteAuditCrawlId and CrawlTime, becomes a
    /// HistoricalHintData named after it, with points ordered oldest CreatedDate first.
    /// </summary>
    void AddHistoricalHintData(List<HintStatisticsData> hintStatisticsDataList)
    {
        var hintStatisticsDataHighestToLowest = hintStatisticsDataList.OrderBy(h => h.CreatedDate);
        Type objectPropertyInfo = typeof(HintStatistics);
        var historyHintTypes = new List<HistoricalHintData>();
        var properties = objectPropertyInfo.GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal);
        foreach (var propertyInfo in properties)
        {
            if (string.Equals(propertyInfo.Name,"Id", StringComparison.Ordinal) || 
                string.Equals(propertyInfo.Name, "WebsiteAuditCrawlId", StringComparison.Ordinal) ||
                string.Equals(propertyInfo.Name, "CrawlTime", StringComparison.Ordinal))
            {
                continue;
            }

            var propertyName = propertyInfo.Name;
            try
            {
                // Get the name of the property and value
                // Add the name and value to history hint date

                
                var historicalHintType = new HistoricalHintData
                {
                    HintId = propertyName,
                    HistoricalData = new List<HistoricalData>()
                };
                
                foreach (var hintStatisticsData in hintStatisticsDataHighestToLowest)
                {
                    // Snapshots without statistics add no point; a HintScoreResults property adds
                    // none for any snapshot, so its entry is stored with an empty series.
                    if (hintStatisticsData.HintStatistics == null ||
                        propertyInfo.PropertyType == typeof(HintScoreResults))
                    {
                        continue;
                    }
                    
                    var hintValue = propertyInfo.GetValue(hintStatisticsData.HintStatistics);
                    var valueLong = 0L;
                    // A null value is recorded as 0; Convert.ToInt64 rounds fractions, e.g. 2.6
                    // becomes 3, and throws for values it cannot convert, which the catch turns
                    // into dropping only that property.
                    if (hintValue != null)
                    {
                        valueLong = Convert.ToInt64(hintValue, CultureInfo.InvariantCulture);
                    }

                    var historicalData = new HistoricalData
                    {
                        Name = hintStatisticsData.CreatedDate.ToString(CultureInfo.InvariantCulture),
                        Value = valueLong,
                        UnixDate = hintStatisticsData.CreatedDate.ToEpochTime(), // Each name represents a different metric (i.e. Duplicate Page Content) now we need values for each historical data
                        WebsiteAuditId = hintStatisticsData.WebsiteAuditId,
                        WebsiteAuditCrawlId = hintStatisticsData.WebsiteAuditCrawlId
                    };
                    
                    historicalHintType.HistoricalData.Add(historicalData);
                }

                historicalHintType.SerializedHistoricalData = JsonHelper.Serialize(historicalHintType.HistoricalData);
                
                historyHintTypes.Add(historicalHintType);
            }
            catch
            {
                // ignored
            }
        }
        
        if (historyHintTypes.Count > 0)
        {
            ProcessDatabaseSession.ExecuteCommand(new InsertHistoricalHintDataCommand(historyHintTypes));
        }
    }

    /// <summary>
    /// Deserializes the statistics JSON where present and keeps crawls finished no later than this
    /// one, or than now if it is unfinished; this crawl itself may be included.
    /// </summary>
    List<WebsiteAuditCrawl> GetPreviouslyCompletedAudits()
    {
        // Check for complete audits
        var websiteAuditCrawls = MainDatabaseSession.Query(new FetchCompletedWebsiteAuditCrawlsQuery(WebsiteAuditCrawl.WebsiteAuditId)).DeserializeBasicUIData();

        var finished = WebsiteAuditCrawl.Finished ?? DateTime.Now;
        foreach (var audit in websiteAuditCrawls)
        {
            if (audit.SerializedHintStatistics.IsNotNullOrEmpty())
            {
                audit.HintStatistics = JsonHelper.Deserialize<HintStatistics>(audit.SerializedHintStatistics.AsMemory());
            }
        }
        
        return websiteAuditCrawls.Where(w => w.Finished.HasValue && w.Finished.Value <= finished).ToList();
    }
}
