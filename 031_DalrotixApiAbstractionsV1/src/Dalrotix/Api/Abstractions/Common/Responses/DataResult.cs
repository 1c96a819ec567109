/*
 * Generic wrapper exposing any single value of type T as Data.
 */
namespace Dalrotix.Api.Abstractions.Common.Responses;

public sealed record DataResult<T>(T Data);
