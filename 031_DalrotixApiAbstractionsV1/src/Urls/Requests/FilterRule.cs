/*
 * Filter tree node, where Rules nests child FilterRule records and every member defaults to null.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Requests;

public sealed record FilterRule(
    string? Condition = null,
    IReadOnlyList<FilterRule>? Rules = null,
    string? Field = null,
    string? Operator = null,
    object? Value = null);
