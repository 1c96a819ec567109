/*
 * Runs a hint export for every hint section of a crawl, producing one file per qualifying hint and
 * reporting each saved path through FileSaved. Sections come from a HintsClient whose cache is
 * loaded in the constructor. Each hint is kept only when its matching HintStatistics property is
 * nonzero. Progress and step messages go out through Update and UpdateMessage as the sections are
 * worked through.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Hints;
using Dalrotix.Common.Extensions;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Dalrotix.Core.Hints.Exporters;
using DiffPlex.Model;
using Dalrotix.Common.Utilities;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public sealed class BulkHintsExport
    {
        public Action Started;
        public Action Finished;
        public Action<int> Update;
        public Action<string> Errored;
        public Action<string> FileSaved;
        public Action<string, int, int, int> UpdateMessage;
        
        public string HintsSheetName { get; private set; }
        public long WebsiteAuditCrawlId { get; }
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; }
        public IProcessDatabaseSession ProcessDatabaseSession { get; }
        protected HintsClient HintsClient { get; }
        protected HintStatistics HintStatistics { get; }

        /// <summary>
        /// Maps HintStatistics property names to getters and is built on first use. Each hint id is
        /// looked up in it by name.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, Func<object, object>>> _hintStatisticsGetters;

        internal BulkHintsExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        {
            WebsiteAuditCrawlId = websiteAuditCrawl.Id;
            WebsiteAuditCrawl = websiteAuditCrawl;
            ProcessDatabaseSession = databaseSession;
            HintsClient = new(websiteAuditCrawl, licenseType: License.Abstractions.LicenseType.Free);
            HintsClient.LoadCache(websiteAuditCrawl, databaseSession, License.Abstractions.LicenseType.Pro);
            HintStatistics = websiteAuditCrawl.HintStatistics;
            _hintStatisticsGetters = new(() => FastReflection.GetAllPropertyGetters<HintStatistics>());
        }
        
        internal void Export()
        {
            // Exceptions anywhere in the run are caught and dropped, so the caller gets no sign of
            // failure.
            try
            {                    
                var step = 1;
                var steps = 5;
                SendMessage("Fetching Hints", step++, steps);
                var sections = HintsClient.FetchHintsGrouped();
                // Example: fetching reports step 1 of 5, or 20 percent. With 3 sections the total
                // becomes 3, and the sections use steps 2, 3 and 4. Step 4 and the saving step
                // exceed the total, so both report 99. The completion message then sends 3 of 3,
                // or 100.
                steps = sections.Count;
                
                foreach (var section in sections)
                {
                    SendMessage($"Adding {section.Key} Hint Sheets", step++, steps);
                    AddHintUrlsSheets(section.Key);
                }
                
                SendMessage($"Saving Section Hints Export", step++, steps);                 
                
                SendMessage($"Completed Section Hints Export", steps, steps);               
            }
            catch
            {
                // Do not change this.
            }
            
            return;
        }

        protected void AddHintUrlsSheets(string sectionName)
        {
            var hintsInSection = HintsClient.FetchSectionHints(sectionName);

            if (!hintsInSection.HasItems())
            {
                return;
            }

            foreach (var hint in hintsInSection)
            {
                // A hint is skipped when it is ignored or binned, when no HintStatistics property
                // is named by its id, or when that statistic is 0.
                if
                (
                    hint.IsIgnored
                    || hint.Type == HintType.Binned
                    || !_hintStatisticsGetters.Value.TryGetValue(hint.GetHintId(), out var statisticsGetter)
                    || (int)statisticsGetter(HintStatistics) == 0
                )
                {
                    continue;
                }

                var export = new HintExport(WebsiteAuditCrawl, ProcessDatabaseSession, hint, false, 0, null);
                
                // Each HintExport writes its own file and returns its path, which is passed on
                // unchanged.
                string filePath = export.Generate();

                FileSaved?.Invoke(filePath);
            }

            return;
        }

        protected void SendMessage(string message, int processed, int total)
        {
            // Steps past the total are held at 99 percent and reported as total of total.
            if (processed > total)
            {
                Update?.Invoke(99);
                UpdateMessage?.Invoke(message, 99, total, total);
                return;
            }
            
            var progress = 0;
            // When either value is 0 or less, progress stays 0, so a zero total is never divided
            // by.
            if (processed > 0 && total > 0)
            {
                progress = (int)(((decimal)processed / total) * 100);
            }
                        
            Update?.Invoke(progress);
            UpdateMessage?.Invoke(message, progress, processed, total);
        }
    }
}
