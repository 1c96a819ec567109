/*
 * Turns an HttpResponseMessage into a Result that keeps the numeric status code. On success the
 * body is parsed as JSON with the shared options. Otherwise the body text becomes the error
 * message, or a status line if the body is empty or unreadable.
 */
using Dalrotix.Licensing.Desktop.Api.Client.Abstractions;
using System.Net.Http.Json;

namespace Dalrotix.Licensing.Desktop.Api.Client.Http;

public static class HttpResponseExtensions
{
    public static async Task<Result<T>> ToResultAsync<T>(this HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.IsSuccessStatusCode)
        {
            try
            {
                var data = await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptionsProvider.Options, ct);
                // For a value type T this is never null, so a body of false for bool succeeds with
                // false. A literal null body fails only for reference or nullable T.
                return data is not null
                    ? Result<T>.Success(data, (int)response.StatusCode)
                    : Result<T>.Failure("Response deserialization returned null", (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                return Result<T>.Failure($"Failed to deserialize response: {ex.Message}", (int)response.StatusCode);
            }
        }

        var errorContent = await ReadErrorContentAsync(response, ct);
        return Result<T>.Failure(errorContent, (int)response.StatusCode);
    }

    private static async Task<string> ReadErrorContentAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            // An empty 503 reply gives a message like "HTTP 503: Service Unavailable".
            return string.IsNullOrWhiteSpace(content)
                ? $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}"
                : content;
        }
        catch
        {
            return $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
        }
    }
}
