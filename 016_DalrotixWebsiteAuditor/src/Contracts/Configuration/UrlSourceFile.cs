/*
 * Record of a URL source file: its id, path, name, URL count, error text and start URL.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public sealed class UrlSourceFile
{
    public UrlSourceFile()
    {
        // Starting at -1 keeps an unassigned count distinct from a real count of zero.
        Urls = -1;
    }

    public long Id { get; set; }

    public string FilePath { get; set; }

    public string FileName { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int Urls { get; set; }

    public string Error { get; set; }

    public string StartUrl { get; set; }
}
