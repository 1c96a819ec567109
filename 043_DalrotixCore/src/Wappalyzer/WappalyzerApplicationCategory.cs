/*
 * Data holder for one application category: name, slug, id, priority.
 */
namespace Dalrotix.Core.Wappalyzer;

public class WappalyzerApplicationCategory
{
    public string Name { get; set; }
    public string Slug { get; set; }
    public int Id { get; set; }
    public int Priority { get; set; }

}
