namespace Dalrotix.Api.Auth;

/// <summary>
/// Thrown when a freshly generated MCP client identifier collides with an existing OpenIddict application. The
/// identifier is derived from 80 bits of cryptographic randomness, so this is effectively impossible in
/// practice; the exception exists to make the unique-constraint failure explicit rather than a leaked
/// <see cref="Microsoft.Data.Sqlite.SqliteException"/>.
/// </summary>
public sealed class McpCredentialConflictException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="McpCredentialConflictException"/> class.</summary>
    public McpCredentialConflictException()
        : base("A credential with the generated client id already exists.")
    {
    }

    /// <summary>Initializes a new instance of the <see cref="McpCredentialConflictException"/> class.</summary>
    /// <param name="message">The message that describes the error.</param>
    public McpCredentialConflictException(string? message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="McpCredentialConflictException"/> class.</summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that caused the constraint failure.</param>
    public McpCredentialConflictException(string? message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
