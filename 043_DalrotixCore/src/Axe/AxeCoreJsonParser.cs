/*
 * Turns an axe-core JSON result into an AxeResult by reading each entry of the "violations" array
 * into an AxeResultItem. Each item always gets its id; when addAllData is true it also gets its
 * description, impact, help text, tags and node details. Parsing is best-effort: any exception,
 * such as a missing property or a value of the wrong JSON kind, is logged as a warning, and the
 * partly filled result is returned rather than thrown.
 */
using System.Text.Json;
using Serilog;

namespace Dalrotix.Core.Axe;

public static class AxeCoreJsonParser
{
    public static AxeResult Parse(ILogger logger, JsonElement axeCoreJsonElement, bool addAllData)
    {
        var axeResult = new AxeResult();

        try
        {
            // Violations is assigned before any JSON is touched, so the catch block and the caller
            // always see a list. Items added before a failure stay in it.
            axeResult.Violations = [];
            var violations = axeCoreJsonElement.GetProperty("violations");
            foreach (var resultElem in violations.EnumerateArray())
            {
                var resultItem = new AxeResultItem
                {
                    Id = resultElem.GetProperty("id").GetString()
                };

                if (addAllData)
                {
                    resultItem.Description = resultElem.GetProperty("description").GetString();
                    resultItem.Impact = resultElem.GetProperty("impact").GetString();
                    resultItem.Help = resultElem.GetProperty("help").GetString();
                    resultItem.HelpUrl = resultElem.GetProperty("helpUrl").GetString();
                    resultItem.Tags = [];

                    var tagsElem = resultElem.GetProperty("tags");
                    foreach (var tag in tagsElem.EnumerateArray())
                    {
                        resultItem.Tags.Add(tag.GetString());
                    }
                }

                // Nodes are read only under the same flag, so with addAllData false each item
                // carries nothing but Id.
                if (addAllData)
                {
                    foreach (var node in resultElem.GetProperty("nodes").EnumerateArray())
                    {
                        var axeResultNode = new AxeResultNode();
                        axeResultNode.Html = node.GetProperty("html").GetString();
                        axeResultNode.Target = [];

                        var targetElem = node.GetProperty("target");
                        foreach (var targetItem in targetElem.EnumerateArray())
                        {
                            // Axe targets may be plain selectors or nested arrays of selectors.
                            // For example, ["iframe", "#btn"] becomes "iframe > #btn". Entries of
                            // any other JSON kind are skipped without a note.
                            if (targetItem.ValueKind == JsonValueKind.String)
                            {
                                axeResultNode.Target.Add(targetItem.GetString());
                            }
                            else if (targetItem.ValueKind == JsonValueKind.Array)
                            {
                                var parts = new List<string>();
                                foreach (var part in targetItem.EnumerateArray())
                                {
                                    parts.Add(part.GetString());
                                }

                                axeResultNode.Target.Add(string.Join(" > ", parts));
                            }
                        }

                        resultItem.Nodes.Add(axeResultNode);
                    }
                }

                axeResult.Violations.Add(resultItem);
            }
        }
        catch (Exception e)
        {
            // The count tells how many violations were completed before the failure. The violation
            // being read when it failed is lost, because it is added only at the end of its loop
            // pass.
            logger.Warning(e,
                "Failed to parse AXE results — returning {ParsedCount} parsed violations",
                axeResult.Violations?.Count ?? 0);
        }

        return axeResult;
    }
}
