/*
 * Category with a priority and its applications; the constructor sets an empty list so callers can
 * add without a null check.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Wappalyzer;

public class WappalyzerCategory
{
    public string Name { get; set; }
    public int Priority { get; set; }
    public List<WappalyzerApplication> Applications { get; set; }

    public WappalyzerCategory()
    {
        Applications = new List<WappalyzerApplication>();
    }
}
