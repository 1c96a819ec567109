/*
 * A named row of integer counts split into a None column and five numbered groups.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links;

public class UrlRankMatrix
{
    public string Name { get; set; }
    public int None { get; set; }
    public int Group1 { get; set; }
    public int Group2 { get; set; }
    public int Group3 { get; set; }
    public int Group4 { get; set; }
    public int Group5 { get; set; }
}
