/*
 * Describes one detected application: name, slug, confidence, version, icon, website, plus raw
 * category ids and full category objects side by side.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Wappalyzer;

public class WappalyzerApplication
{
    public string Name { get; set; }
    public string Slug { get; set; }
    public int Confidence { get; set; }
    public string Version { get; set; }
    public string Icon { get; set; }
    public string Website { get; set; }
    public int[] CategoryIds { get; set; }
    public List<WappalyzerApplicationCategory> Categories { get; set; }
}
