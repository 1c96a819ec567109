/*
 * Holds one hint: its validation metadata, its result counts for the current and previous runs,
 * the settings for its URL view, and impact data that is serialized under fixed JSON names. Every
 * property is a mutable auto-property. Three members add behaviour: ShowIndexable is derived on
 * each read from Section and SubSection, GetHintId strips a "GA4" prefix from Id, and ShallowClone
 * copies the record. A clone shares every list, dictionary and object reference with its source,
 * so mutating one is visible through the other.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Core.Axe;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

// ReSharper disable HeuristicUnreachableCode

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Record equality compares each property with its default comparer, so two hints with equal
    /// contents but different List or Dictionary instances are not equal.
    /// </summary>
    public sealed record Hint
    {
        #region Validation

        public string Id { get; set; }

        /// <summary>
        /// Nullable, so an unset scope reads as null rather than as the enum's first member.
        /// </summary>
        public HintDataScope? DataScope { get; set; }

        public int? HintIndex { get; set; }

        public bool InProcess { get; set; }

        public string ExternalId { get; set; }

        public string ChildHintId { get; set; }

        public string Version { get; set; }

        public bool ChromeOnly { get; set; }

        public bool RequiresPerformanceInsights { get; set; }

        public bool HiddenWhenPerformanceInsights { get; set; }

        public List<string> Engines { get; set; }

        public HintType Type { get; set; }

        public HintAction Action { get; set; }

        public HintWarningType WarningType { get; set; }

        public string Icon { get; set; }

        public string InformationUrl { get; set; }

        public string Title { get; set; }

        public string SheetName { get; set; }

        public string UrlTitle { get; set; }

        public string Description { get; set; }

        public string Section { get; set; }

        public string SubSection { get; set; }

        public string SectionUrl { get; set; }

        public string KnowledgeBaseUrl { get; set; }

        #endregion

        #region Results

        public int Urls { get; set; }

        public int PreviousUrls { get; set; }

        public decimal UrlsChange { get; set; }

        /// <summary>
        /// Derived on each read and not stored, so it follows any later change to Section or
        /// SubSection.
        /// </summary>
        public bool ShowIndexable
        {
            get
            {
                // The switch matches case-sensitively, so a different casing such as "links" falls
                // to the default and yields false.
                switch (Section)
                {
                    case "Internal URLs":
                    case "Links":
                    case "On Page":
                    case "Organic Search Traffic":
                        {
                            // The two-string string.Equals overload is ordinal and case-sensitive
                            // and returns false for a null SubSection. For example, Section "On
                            // Page" with a null SubSection returns true, while Section "Links"
                            // with SubSection "HTML" returns false.
                            if (string.Equals(SubSection, "HTML"))
                                return false;

                            return true;
                        }
                    default:
                        return false;
                }
            }
        }

        public int IndexableUrls { get; set; }

        public int PreviousIndexableUrls { get; set; }

        public decimal IndexableUrlsChange { get; set; }

        public int LostAndFoundRemainedCount { get; set; }

        public int LostAndFoundAddedCount { get; set; }

        public int LostAndFoundNewCount { get; set; }

        public int LostAndFoundRemovedCount { get; set; }

        public int LostAndFoundMissingCount { get; set; }

        public int NotIndexableUrls { get; set; }

        public int PreviousNotIndexableUrls { get; set; }

        public decimal NotIndexableUrlsChange { get; set; }

        public decimal Coverage { get; set; }

        public bool ShowExampleLinks { get; set; }

        public bool ShowResourceReferences { get; set; }

        #endregion

        #region Url view templates

        public List<string> Columns { get; set; }

        public List<string> ColumnGroups { get; set; }

        public List<Sort> Sort { get; set; }

        public List<Predicate> Predicates { get; set; }

        public string UrlHintQuery { get; set; }

        /// <summary>
        /// These nullable settings let a hint leave the join, distinct and default-column choices
        /// unset, which is distinct from explicitly false.
        /// </summary>
        public TableJoin? Join { get; set; }

        public bool? Distinct { get; set; }

        public bool? ExcludeDefaultColumns { get; set; }

        public bool FixedColumns { get; set; }

        public string CustomExportTypeName { get; set; }

        public string CustomExportFileName { get; set; }

        public string CustomColumnsTypeName { get; set; }

        public string UrlCardName { get; set; }

        public string UrlCardDirective { get; set; }

        #endregion

        public string ViewSourceRegex { get; set; }

        public HintImportance Importance { get; set; }

        public string ImportanceName { get; set; }

        public HintPriority Priority { get; set; }

        public HintDifficulty Difficulty { get; set; }

        public List<string> Categories { get; set; }

        public bool IsFixed { get; set; }

        public string FixedMessage { get; set; }

        public bool IsIgnored { get; set; }

        public AxeIssueType AxeIssueType { get; set; }

        /// <summary>
        /// ActCodes and Disabilities start as empty lists, so callers can add to them at once,
        /// while the other list properties stay null until assigned.
        /// </summary>
        public List<string> ActCodes { get; set; } = new List<string>();

        public List<string> Disabilities { get; set; } = new List<string>();


        #region API Pending

        public int Score { get; set; }

        public int Resources { get; set; }

        public List<UrlType> UrlTypes { get; set; }

        public bool Display { get; set; }

        /// <summary>
        /// These attributes fix the camelCase JSON names whatever naming policy the serializer
        /// options use. Properties without the attribute follow those options instead.
        /// </summary>
        [JsonPropertyName("skillsRequired")]
        public List<string> SkillsRequired { get; set; }

        [JsonPropertyName("roleRequired")]
        public List<string> RoleRequired { get; set; }

        [JsonPropertyName("rankingFactor")]
        public bool RankingFactor { get; set; }

        [JsonPropertyName("userFacing")]
        public bool UserFacing { get; set; }

        [JsonPropertyName("affectsConversions")]
        public bool AffectsConversions { get; set; }

        [JsonPropertyName("complianceIssue")]
        public bool ComplianceIssue { get; set; }

        [JsonPropertyName("seoImpact")]
        public string SeoImpact { get; set; }

        [JsonPropertyName("userImpact")]
        public string UserImpact { get; set; }

        [JsonPropertyName("conversionImpact")]
        public string ConversionImpact { get; set; }

        [JsonPropertyName("complianceImpact")]
        public string ComplianceImpact { get; set; }

        [JsonPropertyName("fieldCodeSources")]
        public List<FieldCodeSource> FieldCodeSources { get; set; }

        [JsonPropertyName("testVariations")]
        public List<TestVariation> TestVariations { get; set; }

        [JsonPropertyName("analysisMetadata")]
        public AnalysisMetadata AnalysisMetadata { get; set; }

        [JsonPropertyName("cmsPlatform")]
        public Dictionary<string, List<string>> CmsPlatform { get; set; }

        [JsonPropertyName("cdnProviders")]
        public List<string> CdnProviders { get; set; }

        [JsonPropertyName("authoritativeSources")]
        public List<AuthoritativeSource> AuthoritativeSources { get; set; }

        #endregion

        /// <summary>
        /// Returns Id without its leading "GA4". For example, "GA4ab12" becomes "ab12", "ga4ab12"
        /// is returned unchanged because the check is ordinal, and an Id of exactly "GA4" yields an
        /// empty string. A null Id throws because StartsWith is called on it.
        /// </summary>
        public string GetHintId()
        {
            return Id.StartsWith("GA4", StringComparison.Ordinal)
                ? Id[3..]
                : Id;
        }

        /// <summary>
        /// MemberwiseClone copies the property values one by one, so lists such as Columns and
        /// Predicates, along with CmsPlatform and AnalysisMetadata, are the same instances in both
        /// hints. Replace them on the clone, rather than mutating them, to keep the original
        /// intact.
        /// </summary>
        public Hint ShallowClone()
        {
            return (Hint)MemberwiseClone();
        }
    }
}
