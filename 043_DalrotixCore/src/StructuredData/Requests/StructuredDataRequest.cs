/*
 * Carries the POST body for both checks: a page URL, or raw HTML with an optional URL.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.StructuredData.Requests
{
    public class StructuredDataRequest
    {
        public string Url { get; set; }
        public string Html { get; set; }
    }
}
