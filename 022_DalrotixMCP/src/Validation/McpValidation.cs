using FluentValidation;
using ModelContextProtocol;

namespace Dalrotix.MCP.Validation;

/// <summary>
/// Runs a request through its validator and surfaces any failures as an
/// <see cref="McpException"/> so a malformed call is reported cleanly to the client.
/// </summary>
public static class McpValidation
{
    /// <summary>Validates <paramref name="request"/>, throwing an <see cref="McpException"/> when invalid.</summary>
    /// <typeparam name="T">The request type.</typeparam>
    /// <param name="validator">The validator to run.</param>
    /// <param name="request">The request to validate.</param>
    /// <exception cref="McpException">Thrown when the request fails validation.</exception>
    public static void Ensure<T>(IValidator<T> validator, T request)
    {
        // Validation runs synchronously, which suits the synchronous tool methods that call this.
        FluentValidation.Results.ValidationResult result = validator.Validate(request);
        if (!result.IsValid)
        {
            // All failures are joined with "; " into a single message, so the client sees every
            // problem at once rather than only the first.
            throw new McpException(string.Join("; ", result.Errors.Select(e => e.ErrorMessage)));
        }
    }
}
