namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Permission metadata applied to MCP tools and REST endpoints.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class RequiresScopeAttribute : Attribute
{
    /// <summary>
    /// Each method carries a single scope and its quota band, since AllowMultiple is false.
    /// </summary>
    public RequiresScopeAttribute(string scope, RateLimitCategory category = RateLimitCategory.Lightweight)
    {
        // No validation happens here; the scope string is stored as given.
        Scope = scope;
        Category = category;
    }

    public string Scope { get; }

    public RateLimitCategory Category { get; }
}
