using System.Collections.ObjectModel;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Security;

/// <summary>
/// Where one protected setting's secret lives, and how to copy it to and from the <see cref="Settings"/> object.
/// </summary>
/// <param name="Name">The stable identifier. This is the bit that separates protectors, so every secret gets its own key space.</param>
/// <param name="PlaintextColumn">
/// The column that held the secret in plain text before this value was protected, or <c>null</c> when the secret only ever existed in
/// protected form. Migration reads this column, and clears it once the secret is protected.
/// </param>
/// <param name="ProtectedColumn">The column the protected secret is stored in.</param>
public sealed record ProtectedSettingDefinition(
    string Name,
    string? PlaintextColumn,
    string ProtectedColumn,
    Func<Settings, string?> ReadPlaintext,
    Action<Settings, string> WritePlaintext,
    Func<Settings, string?> ReadProtected,
    Action<Settings, string> WriteProtected
);

/// <summary>
/// The protected settings the desktop holds today.
/// </summary>
public static class ProtectedSettings
{
    /// <summary>
    /// The MCP bearer key.
    /// </summary>
    public static ProtectedSettingDefinition McpBearerKey { get; } = new(
        Name: nameof(Settings.McpBearerKey),
        PlaintextColumn: nameof(Settings.McpBearerKey),
        ProtectedColumn: nameof(Settings.ProtectedMcpBearerKey),
        ReadPlaintext: s => s.McpBearerKey,
        WritePlaintext: (s, v) => s.McpBearerKey = v,
        ReadProtected: s => s.ProtectedMcpBearerKey,
        WriteProtected: (s, v) => s.ProtectedMcpBearerKey = v
    );

    /// <summary>
    /// The cloud app's JWT signing key. This secret has only ever existed in protected form, so it has no plaintext column: the first
    /// protect generates it, the <c>ReadPlaintext</c> delegate always yields nothing and the <c>WritePlaintext</c> delegate does nothing.
    /// </summary>
    public static ProtectedSettingDefinition JwtSigningKey { get; } = new(
        Name: nameof(Settings.ProtectedJwtSigningKey),
        PlaintextColumn: null,
        ProtectedColumn: nameof(Settings.ProtectedJwtSigningKey),
        ReadPlaintext: _ => null,
        WritePlaintext: (_, _) => { },
        ReadProtected: s => s.ProtectedJwtSigningKey,
        WriteProtected: (s, v) => s.ProtectedJwtSigningKey = v
    );

    /// <summary>
    /// Every protected setting, for start up to walk.
    /// </summary>
    public static ReadOnlyCollection<ProtectedSettingDefinition> All { get; } = new([McpBearerKey, JwtSigningKey]);
}
