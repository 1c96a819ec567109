using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints;

/// <summary>
/// Points at the code behind a hint. Lines is kept as a string so a range such as "38-64" passes
/// through unparsed. Nothing here checks the lines or the branch against the file.
/// </summary>
public sealed record CodeReference
{
    /// <summary>
    /// Full project file name of the file.<br />
    /// If a banner code file:<br />
    /// - Dalrotix.WebAppCore/Components/Hints/TriggeredBy<Dimension, Verdict, FailType>.razor<br />
    /// If a website-side code file:<br />
    /// - dalrotix-core/views/modules/audit/Indexability.ts
    /// </summary>
    [JsonPropertyName("file")]
    public string File { get; set; }

    /// <summary>
    /// Line number(s) of the file where the code is located.<br />
    /// If a banner code file:<br />
    /// - 38-64<br />
    /// If a website-side code file:<br />
    /// - 438-480
    /// </summary>
    [JsonPropertyName("lines")]
    public string Lines { get; set; }

    /// <summary>
    /// Branch of the repo that the code was pulled from (currently always 7.4-release).
    /// </summary>
    [JsonPropertyName("branch")]
    public string Branch { get; set; }
}
