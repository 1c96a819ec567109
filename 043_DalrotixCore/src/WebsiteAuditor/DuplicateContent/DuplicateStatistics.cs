/*
 * Holds per-path counts of duplicated and unique content, URLs, titles, meta descriptions, H1s and
 * near duplicates, all settable. The by-path CSV export reads its Path and duplicate counts from
 * query results that expose properties with these same names.
 */
namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent;

public class DuplicateStatistics
{
    public int Depth { get; set; }

    public string Path { get; set; }

    public int Indexable { get; set; }

    public int DuplicateContent { get; set; }

    public int DuplicateUrls { get; set; }

    public int NearDuplicates { get; set; }

    public int DuplicateTitles { get; set; }

    public int DuplicateMetaDescriptions { get; set; }

    public int DuplicateTitlesAndMetaDescriptions { get; set; }

    public int DuplicateH1s { get; set; }

    public int UniqueContent { get; set; }

    public int UniqueUrls { get; set; }

    public int UniqueTitles { get; set; }

    public int UniqueMetaDescriptions { get; set; }

    public int UniqueTitlesAndMetaDescriptions { get; set; }

    public int UniqueH1s { get; set; }

    public int UniqueNearDuplicates { get; set; }
}
