/*
 * Describes one content extraction rule and gives it an identity hash. Key joins its defining
 * fields, GenerateKeyHash stores their hash once in GeneratedKeyHash, and GetKeyHash prefers that
 * stored value over a fresh one.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class ContentExtractionItem
{
    [JsonConverter(typeof(IntConverter))]
    public int KeyHash => Key.GetHashCode();

    [JsonConverter(typeof(IntConverter))]
    public int GeneratedKeyHash { get; set; }

    public string Name { get; set; } = string.Empty;

    public ContentExtractionMode Mode { get; set; }

    public string Path { get; set; } = string.Empty;

    public ContentExtractionDataType Data { get; set; }

    public string AttributeName { get; set; } = string.Empty;

    public string RegexPattern { get; set; } = string.Empty;

    [JsonConverter(typeof(BooleanConverter))] 
    public bool RegexIgnoreCase { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int RegexGroup { get; set; } = 1;

    public ContentExtractionOperation Operation { get; set; }

    public ContentExtractionFormat Format { get; set; }

    public string UrlPaths { get; set; } = string.Empty;

    public string ExampleUrl { get; set; } = string.Empty;

    /// <summary>
    /// Only UrlPaths.Length enters the key, so UrlPaths "/a,/b" and "/c,/d" both add 5 and yield
    /// the same key; ExampleUrl is left out.
    /// </summary>
    public string Key =>
        $"{Name}|{Mode}|{Path}|{Data}|{UrlPaths.Length}|{Operation}|{AttributeName}|{Format}|{RegexPattern}|{RegexIgnoreCase}|{RegexGroup}";

    public void GenerateKeyHash()
    {
        if (GeneratedKeyHash == 0)
        {
            GeneratedKeyHash = KeyHash;
        }
    }

    public int GetKeyHash() => GeneratedKeyHash != 0 ? GeneratedKeyHash : KeyHash;
}
