/*
 * Holds optional metadata about an analysis run (when it ran, which source files it read, a
 * confidence string and open questions), each mapped to a camelCase JSON property name.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
    public sealed record AnalysisMetadata
    {
        [JsonPropertyName("lastAnalyzed")]
        public DateTime? LastAnalyzed { get; set; }

        [JsonPropertyName("sourceFilesAnalyzed")]
        public List<string>? SourceFilesAnalyzed { get; set; }

        [JsonPropertyName("coverageConfidence")]
        public string? CoverageConfidence { get; set; }

        [JsonPropertyName("unresolvedQuestions")]
        public List<string>? UnresolvedQuestions { get; set; }
    }
}
