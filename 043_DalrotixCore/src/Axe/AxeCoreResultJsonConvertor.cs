/*
 * Turns an axe-core accessibility result into the AxeResult model. ConvertObject serializes any
 * object to a JObject, wraps it in AxeCoreResult and hands it to Convert. Convert walks each rule
 * item, then each of its nodes, then the All, Any and None check lists of each node, and finally
 * each check's related nodes. At every level it copies scalar fields into newly created target
 * objects and appends them to collections the targets already hold. A null list on either side
 * makes that level add nothing. Check data of mixed shape is flattened into string key/value
 * pairs.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Axe
{
    /// <summary>
    /// Intermediate shape of one check result under a node. Data stays an object because it may
    /// arrive as a JSON object, a bool or another scalar, and ConvertAxeCoreResultNodeItems
    /// branches on which.
    /// </summary>
    class AxeCoreResultNodeItem
    {
        public string Id { get; set; }
        public string Impact { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
        public List<AxeCoreResultRelatedNode> RelatedNodes { get; set; }
    }

    // Used to convert the axe-core result to the AxeResult format for compatibility with all other Axe code
    class AxeCoreResultJsonConvertor
    {
        /// <summary>
        /// Going through JObject.FromObject lets any serializable result object be read by
        /// AxeCoreResult's JObject constructor.
        /// </summary>
        public static AxeResult ConvertObject(object axeCoreResult)
        {
            var resultObject = Newtonsoft.Json.Linq.JObject.FromObject(axeCoreResult);

            var tmpResult = new AxeCoreResult(resultObject);

            return Convert(tmpResult);
        }

        /// <summary>
        /// Returns a new AxeResult whose four lists receive the converted items of the matching
        /// axe-core arrays, in the same order.
        /// </summary>
        public static AxeResult Convert(AxeCoreResult axeCoreResult)
        {
            AxeResult result = new AxeResult();

            ConvertAxeCoreResultItem(result.Violations, axeCoreResult.Violations);
            ConvertAxeCoreResultItem(result.Passes, axeCoreResult.Passes);
            ConvertAxeCoreResultItem(result.Inapplicable, axeCoreResult.Inapplicable);
            ConvertAxeCoreResultItem(result.Incomplete, axeCoreResult.Incomplete);

            return result;
        }

        /// <summary>
        /// Appends one AxeResultItem per source item and converts its nodes beneath it. The target
        /// list is only appended to, so items already in it are kept.
        /// </summary>
        private static void ConvertAxeCoreResultItem(List<AxeResultItem> axeResultItems, AxeCoreResultItem[] axeCoreResultItems)
        {
            if (axeResultItems == null || axeCoreResultItems == null)
                return;

            for (int i = 0; i < axeCoreResultItems.Length; i++)
            {
                var axeCoreResultItem = axeCoreResultItems[i];
                AxeResultItem newAxeResultItem = new AxeResultItem();

                newAxeResultItem.Description = axeCoreResultItem.Description;
                newAxeResultItem.Help = axeCoreResultItem.Help;
                newAxeResultItem.HelpUrl = axeCoreResultItem.HelpUrl;
                newAxeResultItem.Id = axeCoreResultItem.Id;
                newAxeResultItem.Impact = axeCoreResultItem.Impact;
                newAxeResultItem.Tags = axeCoreResultItem.Tags;
                // Adding the item before its nodes are filled has no effect on the result, because
                // the list holds the same object that the loop below keeps filling.
                axeResultItems.Add(newAxeResultItem);

                // Create each node
                for (int j = 0; j < axeCoreResultItem.Nodes.Length; j++)
                {
                    var axeCoreResultNode = axeCoreResultItem.Nodes[j];
                    AxeResultNode newAxeResultNode = new AxeResultNode();

                    newAxeResultNode.Html = axeCoreResultNode.Html;
                    newAxeResultNode.Impact = axeCoreResultNode.Impact;
                    newAxeResultNode.Target = axeCoreResultNode.Target;
                    newAxeResultItem.Nodes.Add(newAxeResultNode);

                    // The three check lists map one to one, so each check stays in the list it
                    // came from.
                    ConvertAxeCoreResultNodeItems(newAxeResultNode.All, axeCoreResultNode.All);
                    ConvertAxeCoreResultNodeItems(newAxeResultNode.Any, axeCoreResultNode.Any);
                    ConvertAxeCoreResultNodeItems(newAxeResultNode.None, axeCoreResultNode.None);
                }
            }
        }

        private static void ConvertAxeCoreResultNodeItems(List<AxeResultNodeItem> axeResultNodeItems, List<AxeCoreResultNodeItem> axeCoreResultNodeItems)
        {
            if (axeResultNodeItems == null || axeCoreResultNodeItems == null)
                return;

            for (int i = 0; i < axeCoreResultNodeItems.Count; i++)
            {
                var axeCoreResultNodeItem = axeCoreResultNodeItems[i];
                AxeResultNodeItem newAxeResultNodeItem = new AxeResultNodeItem();

                newAxeResultNodeItem.Id = axeCoreResultNodeItem.Id;
                newAxeResultNodeItem.Impact = axeCoreResultNodeItem.Impact;
                newAxeResultNodeItem.Message = axeCoreResultNodeItem.Message;
                axeResultNodeItems.Add(newAxeResultNodeItem);

                ConvertRelated(newAxeResultNodeItem.RelatedNodes, axeCoreResultNodeItem.RelatedNodes);

                // A JSON object contributes one dictionary entry per property. Any other value is
                // stored under the single key "value".
                if (axeCoreResultNodeItem.Data != null)
                {
                    if (axeCoreResultNodeItem.Data is Newtonsoft.Json.Linq.JObject s)
                    {
                        // Each property value goes through ToObject<string>, so {"ratio": 4.5,
                        // "fg": "#777"} yields "ratio"→"4.5" and "fg"→"#777". A name already
                        // present keeps its first value.
                        foreach (var jProperty in s.Properties())
                        {
                            if (!newAxeResultNodeItem.Data.ContainsKey(jProperty.Name))
                            {
                                newAxeResultNodeItem.Data.Add(jProperty.Name, jProperty.Value.ToObject<string>());
                            }
                        }
                    }
                    else if (axeCoreResultNodeItem.Data is bool)
                    {
                        // Lower-casing turns .NET's "True" into "true".
                        newAxeResultNodeItem.Data.Add("value", axeCoreResultNodeItem.Data.ToString().ToLower());
                    }
                    else
                    {
                        // Other scalars use their ToString, so an integer 3 becomes "3".
                        newAxeResultNodeItem.Data.Add("value", axeCoreResultNodeItem.Data.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Copies only Html and Target of each related node. Adding the node before its fields are
        /// set still works, because the list holds the same reference.
        /// </summary>
        private static void ConvertRelated(List<AxeResultRelatedNode> axeRelatedNodes, List<AxeCoreResultRelatedNode> axeCoreRelatedNodes)
        {
            if (axeRelatedNodes == null || axeCoreRelatedNodes == null)
                return;

            for (int i = 0; i < axeCoreRelatedNodes.Count; i++)
            {
                var axeCoreRelatedNode = axeCoreRelatedNodes[i];
                AxeResultRelatedNode newAxeRelatedNode = new AxeResultRelatedNode();
                axeRelatedNodes.Add(newAxeRelatedNode);

                newAxeRelatedNode.Html = axeCoreRelatedNode.Html;
                newAxeRelatedNode.Target = axeCoreRelatedNode.Target;
            }

        }
    }
}
