using Newtonsoft.Json;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Accessibility
{
    /// <summary>
    /// A node referenced by an AXValue. Only BackendDOMNodeId is always serialized; Idref and Text
    /// are left out of the JSON when null.
    /// </summary>
    [SupportedBy("Chrome")]
    internal class AXRelatedNode
    {
        /// <summary>
        /// A long, so an unset id is written as 0 rather than left out.
        /// </summary>
        public long BackendDOMNodeId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Idref { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }
    }

    /// <summary>* A single computed AX property. </summary>
    [SupportedBy("Chrome")]
    internal class AXValue
    {
        /// <summary>The type of this value.</summary>
        public AXValueType Type { get; set; }

        /// <summary>The computed value of this property.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Value { get; set; }

        /// <summary>* One or more related nodes, if applicable.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AXRelatedNode[] RelatedNodes { get; set; }

        /// <summary>* The sources which contributed to the computation of this property.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AXValueSource[] Sources { get; set; }
    }
}
