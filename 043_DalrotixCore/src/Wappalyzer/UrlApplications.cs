/*
 * Holds one URL's application categories, starting with an empty list.
 */
namespace Dalrotix.Core.Wappalyzer;

public class UrlApplications
{
    public List<WappalyzerCategory> Categories { get; set; }

    public UrlApplications()
    {
        Categories = [];
        }
}
