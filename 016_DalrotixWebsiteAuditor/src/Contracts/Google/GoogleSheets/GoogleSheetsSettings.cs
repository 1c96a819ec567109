/*
 * Settings for spreadsheet exports. They hold the Google account, Drive folder and file ids, an
 * auto-export switch, and a list of export entries, each with a name, hint id, on/off flag and
 * description. SyncExportTypes brings any stored Exports list up to the current set of named
 * exports. It renames two older names in place and adds any missing entries, switched on. It
 * matches entries only by exact Name, so a second call on its own output changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets
{
    /// <summary>
    /// One export entry; Name is the key that SyncExportTypes matches on, and Export is the
    /// per-entry on/off flag.
    /// </summary>
    public class GoogleSheetExport
    {
        public string Name { get; set; }

        public string HintId { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool Export { get; set; }

        public string Description { get; set; }
    }

    public class GoogleSheetsSettings
    {
        [JsonConverter(typeof(IntConverter))]
        public int GoogleAccountId { get; set; }

        public string GoogleDriveProjectFolderId { get; set; }

        public string GoogleDriveFolderUrl { get; set; }

        public string GoogleDriveHistoricalAuditDataFileId { get; set; }

        public string GoogleDriveHistoricalHintDataFileId { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool AutoExport { get; set; }

        /// <summary>
        /// Starts as an empty list, so SyncExportTypes can fill a fresh instance without a null
        /// check.
        /// </summary>
        public List<GoogleSheetExport> Exports { get; set; } = new List<GoogleSheetExport>();

        /// <summary>
        /// Order matters here. The two Historical entries go to the front at positions 0 and 1, and
        /// every other missing entry is appended at the end in the order written here. Entries that
        /// already exist keep their Export choice. Example: an empty list ends with Historical
        /// Audit Data and Historical Hint Data, then Audit Summary through Security Issues, 13
        /// entries in all.
        /// </summary>
        public void SyncExportTypes()
        {
            // The older name is renamed in place and given the current description. Its Export
            // flag survives, and no second entry is added.
            if (Exports.Any(e => e.Name == "Historic Top Level Metrics"))
            {
                var export = Exports.First(e => e.Name == "Historic Top Level Metrics");
                export.Name = "Historical Audit Data";
                export.Description = "a single worksheet containing top-level metrics, one row for each audit within the project (can power Data Studio reports).";
            }
            else if (!Exports.Any(e => e.Name == "Historical Audit Data"))
            {
                // Index 0 is valid even on an empty list.
                Exports.Insert(0, new GoogleSheetExport
                {
                    Export = true,
                    Name = "Historical Audit Data",
                    Description = "a single worksheet containing top-level metrics, one row for each audit within the project (can power Data Studio reports).",
                });
            }

            if (!Exports.Any(e => e.Name == "Historical Hint Data"))
            {
                // Inserting at index 1 is safe because the block above guarantees at least one
                // entry. On an empty list it has just added Historical Audit Data, giving a count
                // of 1, so inserting at index 1 appends.
                Exports.Insert(1, new GoogleSheetExport
                {
                    Export = true,
                    Name = "Historical Hint Data",
                    Description = "a single worksheet containing aggregated hint metrics across the audit, one column one for every hint, and one row for each audit within the project. This is designed to be ingested by your own data warehousing solution to build out highly customized reports.",
                });
            }

            if (!Exports.Any(e => e.Name == "Audit Summary"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Audit Summary",
                    Description = "a tabbed sheet of all Hints and descriptions, showing their status, the number of URLs affected, and links to the corresponding 'Learn More' page on the website.",
                });
            }

            if (!Exports.Any(e => e.Name == "All Hints"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "All Hints",
                    Description = "a worksheet that contains all the triggered hints across the audit, hyperlinked across to the list of URLs for each hint in question."
                });
            }

            if (!Exports.Any(e => e.Name == "Internal URLs"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Internal URLs",
                    Description = "all internal HTML URLs found on the site, along with key on-page, links and indexability metrics."
                });
            }

            // Same rename pattern as above, but only Name changes; the old entry keeps its
            // description.
            if (Exports.Any(e => e.Name == "Resources URLs"))
            {
                var export = Exports.First(e => e.Name == "Resources URLs");
                export.Name = "Resource URLs";
            }
            else if (!Exports.Any(e => e.Name == "Resource URLs"))
            {
                // Like every entry added here, this one is appended with Export on and HintId left
                // unset.
                Exports.Add(new GoogleSheetExport
                {
                    Export = true,
                    Name = "Resource URLs",
                    Description = "all unique page resource URLs found on the site."
                });
            }

            if (!Exports.Any(e => e.Name == "External URLs"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "External URLs",
                    Description = "all external and subdomain URLs found on the site."
                });
            }

            if (!Exports.Any(e => e.Name == "Indexability"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Indexability",
                    Description = "all internal URLs found, along with key indexability data."
                });
            }

            if (!Exports.Any(e => e.Name == "On Page"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "On Page",
                    Description = "all internal HTML URLs found on the site, along with key on-page and readability data."
                });
            }

            if (!Exports.Any(e => e.Name == "Duplicate Content"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Duplicate Content",
                    Description = "all internal, indexable HTML URLs for which duplicate content was found."
                });
            }

            if (!Exports.Any(e => e.Name == "Redirect URLs"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Redirect URLs",
                    Description = "all internal and external URLs that returned a redirect (3XX) status code."
                });
            }

            if (!Exports.Any(e => e.Name == "Redirect Chains"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Redirect Chains",
                    Description = "all internal and external URLs that chain redirects, with every hop in the chain."
                });
            }

            if (!Exports.Any(e => e.Name == "Security Issues"))
            {
                Exports.Add(new GoogleSheetExport {
                    Export = true,
                    Name = "Security Issues",
                    Description = "all internal HTML URLs for which security issues were found."
                });
            }
        }
    }
}
