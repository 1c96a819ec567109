/*
 * Vertex of the link equity graph, identified by a URL hash, with score fields and inbound and
 * outbound neighbour lists that LinkEquityGraph fills as it reads links.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
    public sealed class LinkEquityNode
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        public double Score { get; set; }

        public double LastScore { get; set; }

        public double LinkEquityScore { get; set; }

        public List<LinkEquityNode> InboundNodes { get; set; }

        public List<LinkEquityNode> OutboundNodes { get; set; }
        
        public LinkEquityNode(long urlHash)
        {
            UrlHash = urlHash;
            
            InboundNodes = new List<LinkEquityNode>();
            OutboundNodes = new List<LinkEquityNode>();

            // Score and LastScore both start at 1.0. LinkEquityScore keeps its default 0, and
            // nothing here updates any of them.
            Score = 1.0;
            LastScore = 1.0;
        }
    }
}
