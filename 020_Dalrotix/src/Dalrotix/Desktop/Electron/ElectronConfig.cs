using System;
using System.Text.Json;
using Dalrotix.Common.Configuration;

namespace Dalrotix.Desktop.Electron;

/// <summary>
/// Schema mirror of <c>electron.config.json</c>. Only the fields the .NET host needs are modelled;
/// unknown properties are ignored on read.
/// </summary>
public sealed record ElectronConfig
{
	public bool Debug { get; init; }

	/// <summary>
	/// Nested <c>dalrotix</c> section, which carries the optional environment override.
	/// </summary>
	public ElectronDalrotixConfig? Dalrotix { get; init; }

	private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Reads the <c>dalrotix.environmentType</c> override from electron.config.json, returning
	/// <c>null</c> when the file is missing, malformed, or contains an unrecognised value. Optional
	/// diagnostics are emitted via the supplied <paramref name="warn"/> callback.
	/// </summary>
	public static EnvironmentType? ReadEnvironmentOverride(string path, Action<string>? warn = null)
	{
		try
		{
			if (!File.Exists(path))
				return null;

			var json = File.ReadAllText(path);
			// Property names match case-insensitively, so "Dalrotix" or "DALROTIX" in the file
			// both bind; properties the record does not declare are skipped.
			var dto = System.Text.Json.JsonSerializer.Deserialize<ElectronConfig>(json, SerializerOptions);
			// Surrounding whitespace is dropped before matching, so " Production " counts the same
			// as "Production".
			var raw = dto?.Dalrotix?.EnvironmentType?.Trim();

			if (string.IsNullOrEmpty(raw))
				return null;

			// Enum.TryParse on its own also accepts numeric strings like "1" and any case;
			// requiring the name to round-trip exactly limits the override to exact,
			// case-sensitive member names.
			if (Enum.TryParse<EnvironmentType>(raw, out var parsed)
				&& Enum.GetName(parsed) == raw)
			{
				return parsed;
			}

			// Reached only when a non-empty value fails the exact-name check; the method then
			// falls through and returns null.
			warn?.Invoke($"electron.config.json contains an invalid dalrotix.environmentType; using the startup default.");
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
		{
			warn?.Invoke("Unable to read electron.config.json; using the startup default.");
		}

		return null;
	}
}

/// <summary>
/// Holds the nested "dalrotix" object; it is null when that section is absent.
/// </summary>
public sealed record ElectronDalrotixConfig
{
	/// <summary>
	/// Optional environment override; only a value that exactly matches an <c>EnvironmentType</c> name is honoured.
	/// </summary>
	public string? EnvironmentType { get; init; }
}
