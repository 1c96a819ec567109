/*
 * Builds an array of axe-core violations inside the constructor, mapping each violation to an
 * AxeCoreResultItem with its nodes. For each node, the entries of the "any" and "none" check
 * arrays are merged into one Elements list. The fillAllProperties flag adds descriptive text,
 * impacts, tags, html and targets; without it only ids and the node/element structure are kept.
 * There is no catch, so a missing property makes GetProperty throw KeyNotFoundException out of the
 * constructor.
 */
using System.Text.Json;

namespace Dalrotix.Core.Axe;

public sealed record AxeCoreResult
{
    /// <summary>
    /// Set once, at the end of the constructor, from the list built there.
    /// </summary>
    public AxeCoreResultItem[] Violations { get; }

    public AxeCoreResult(JsonElement results, bool fillAllProperties)
    {
        var violationsElement = results.GetProperty("violations");

        var violations = new List<AxeCoreResultItem>();

        foreach (var resultElem in violationsElement.EnumerateArray())
        {
            // Nodes is created in every case so the node loop can add to it; Tags stays null
            // unless fillAllProperties is true.
            var axeCoreResultItem = new AxeCoreResultItem
            {
                Id = resultElem.GetProperty("id").GetString(),
                Nodes = new List<AxeCoreResultNode>()
            };

            if (fillAllProperties)
            {
                axeCoreResultItem.Description = resultElem.GetProperty("description").GetString();
                axeCoreResultItem.Impact = resultElem.GetProperty("impact").GetString();
                axeCoreResultItem.Help = resultElem.GetProperty("help").GetString();
                axeCoreResultItem.HelpUrl = resultElem.GetProperty("helpUrl").GetString();

                axeCoreResultItem.Tags = new List<string>();
                var tagsElem = resultElem.GetProperty("tags");
                foreach (var tag in tagsElem.EnumerateArray())
                {
                    axeCoreResultItem.Tags.Add(tag.GetString());
                }
            }

            var nodesElement = resultElem.GetProperty("nodes");

            foreach (var node in nodesElement.EnumerateArray())
            {
                var axeCoreResultNode = new AxeCoreResultNode();
                axeCoreResultItem.Nodes.Add(axeCoreResultNode);

                if (fillAllProperties)
                {
                    axeCoreResultNode.Impact = node.GetProperty("impact").GetString();
                    axeCoreResultNode.Html = node.GetProperty("html").GetString();

                    axeCoreResultNode.Target = new List<string>();
                    var targetElem = node.GetProperty("target");
                    foreach (var target in targetElem.EnumerateArray())
                    {
                        // GetString needs string entries here. A nested-array target throws
                        // InvalidOperationException instead of being joined as AxeCoreJsonParser
                        // does.
                        axeCoreResultNode.Target.Add(target.GetString());
                    }
                }

                var anyElement = node.GetProperty("any");
                // One list holds both "any" and "none" entries, "any" first, and the source array
                // is not recorded. For example, one "any" check and two "none" checks give three
                // Elements.
                axeCoreResultNode.Elements = new List<DomElement>();
                foreach (var element in anyElement.EnumerateArray())
                {
                    var axeElement = new DomElement();
                    if (fillAllProperties)
                    {
                        axeElement.Impact = element.GetProperty("impact").GetString();
                    }

                    // Id is read whatever the flag is; only Impact depends on fillAllProperties.
                    axeElement.Id = element.GetProperty("id").GetString();
                    axeCoreResultNode.Elements.Add(axeElement);
                }

                var noneElement = node.GetProperty("none");
                foreach (var element in noneElement.EnumerateArray())
                {
                    var axeElement = new DomElement();
                    if (fillAllProperties)
                    {
                        axeElement.Impact = element.GetProperty("impact").GetString();
                    }

                    axeElement.Id = element.GetProperty("id").GetString();
                    axeCoreResultNode.Elements.Add(axeElement);
                }
            }

            violations.Add(axeCoreResultItem);
        }

        Violations = violations.ToArray();
    }
}

public sealed record AxeCoreResultItem
{
    public string Id { get; set; }

    public string Description { get; set; }

    public string Help { get; set; }

    public string HelpUrl { get; set; }

    public string Impact { get; set; }

    public List<string> Tags { get; set; }

    public List<AxeCoreResultNode> Nodes { get; set; }
}

/// <summary>
/// Target, Html and Impact stay null when fillAllProperties is false; the constructor always sets
/// Elements.
/// </summary>
public sealed class AxeCoreResultNode
{
    public List<string> Target { get; set; }

    public string Html { get; set; }

    public string Impact { get; set; }

    public List<DomElement> Elements { get; set; }
}
