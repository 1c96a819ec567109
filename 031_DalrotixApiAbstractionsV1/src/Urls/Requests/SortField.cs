/*
 * Pairs a field name with an order string, both required positional values.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Requests;

public sealed record SortField(string Field, string Order);
