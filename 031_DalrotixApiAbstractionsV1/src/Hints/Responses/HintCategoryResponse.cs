/*
 * Immutable value record pairing a hint category and its label with a hint count.
 */
namespace Dalrotix.Api.Abstractions.V1.Hints.Responses;

public sealed record HintCategoryResponse(
    string Category,
    string Label,
    int HintCount
);
