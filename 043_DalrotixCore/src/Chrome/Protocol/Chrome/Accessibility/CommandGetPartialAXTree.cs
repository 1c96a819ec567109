using Newtonsoft.Json;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Accessibility
{
    /// <summary>
    /// GetMethod reads the protocol method name from this attribute. The response class below
    /// carries the same name.
    /// </summary>
    [Command("Accessibility.getPartialAXTree")]
    [SupportedBy("Chrome")]
    internal class GetPartialAXTreeCommand : ICommand<GetPartialAXTreeCommandResponse>
    {
        public long NodeId { get; set; }

        /// <summary>
        /// Nullable so that, when unset, the field is left out of the request instead of being sent
        /// as false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? FetchRelatives { get; set; }
    }

    [CommandResponse("Accessibility.getPartialAXTree")]
    [SupportedBy("Chrome")]
    internal class GetPartialAXTreeCommandResponse
    {
        /// <summary>The Accessibility.AXNode for this DOM node, if it exists, plus its ancestors, siblings and children, if requested.</summary>
        public AXNode[] Nodes { get; set; }
    }
}
