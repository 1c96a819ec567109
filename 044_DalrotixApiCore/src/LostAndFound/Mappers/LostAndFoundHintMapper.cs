using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using Dalrotix.Core.Hints;
using Dalrotix.Core.LostAndFound;

namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Mapper for lost-and-found hint aggregates.
/// </summary>
public static class LostAndFoundHintMapper
{
    /// <summary>
    /// Converts an aggregate and resolved hint metadata into a response record.
    /// </summary>
    /// <param name="aggregate">The aggregate row.</param>
    /// <param name="hint">The hint metadata.</param>
    /// <returns>The response record.</returns>
    public static LostAndFoundHintResponse ToResponse(LostAndFoundHintAggregate aggregate, Hint hint)
        => new(
            UrlFilterId: HintCode.ToApi(aggregate.HintId),
            Title: hint.Title is null ? string.Empty : System.Net.WebUtility.HtmlDecode(hint.Title),
            Type: LostAndFoundTypeMap.ToApi(hint.WarningType),
            Severity: LostAndFoundSeverityMap.ToApi(hint.WarningType, hint.Importance),
            Category: LostAndFoundCategoryMap.ToApi(hint.Section),
            RemainedCount: aggregate.RemainedCount,
            AddedCount: aggregate.AddedCount,
            NewCount: aggregate.NewCount,
            RemovedCount: aggregate.RemovedCount,
            MissingCount: aggregate.MissingCount,
            CurrentTotal: aggregate.CurrentTotalCount,
            PreviousTotal: aggregate.PreviousTotalCount,
            NetChange: aggregate.NetChange,
            TotalChange: aggregate.AddedCount + aggregate.NewCount + aggregate.RemovedCount + aggregate.MissingCount,
            LearnMoreUrl: string.IsNullOrEmpty(hint.KnowledgeBaseUrl) ? null : hint.KnowledgeBaseUrl);
}
