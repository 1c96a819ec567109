/*
 * Describes a JavaScript snippet and its run settings, and gives it an identity hash. Key joins
 * the defining fields, and StringHasher.IntHash hashes them. GenerateKeyHash stores that hash once
 * in GeneratedKeyHash, and GetKeyHash prefers the stored value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Common.Hashing;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public sealed class JavaScriptSnippetItem
{
    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public JavaScriptSnippetType SnippetType { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int TimeoutSeconds { get; set; } = 5;

    public List<string> ColumnNames { get; set; } = [];

    public List<string> UrlPaths { get; set; } = [];

    public JavaScriptSnippetTiming Timing { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Enabled { get; set; } = true;

    [JsonConverter(typeof(BooleanConverter))]
    public bool IsSystem { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool RequiresHtmlRefetch { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int KeyHash => StringHasher.IntHash(Key);

    [JsonConverter(typeof(IntConverter))]
    public int GeneratedKeyHash { get; set; }

    /// <summary>
    /// UrlPaths are joined with ':' and ColumnNames with ','. Code, Enabled and IsSystem are left
    /// out, so editing the script body keeps the same key.
    /// </summary>
    public string Key =>
        $"{Name}|{SnippetType}|{Timing}|{string.Join(":", UrlPaths)}|{TimeoutSeconds}|{string.Join(",", ColumnNames)}";

    public void GenerateKeyHash()
    {
        if (GeneratedKeyHash == 0)
        {
            GeneratedKeyHash = KeyHash;
        }
    }

    public int GetKeyHash() => GeneratedKeyHash != 0 ? GeneratedKeyHash : KeyHash;
}
