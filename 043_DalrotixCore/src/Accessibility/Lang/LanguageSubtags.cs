using System.Collections.Frozen;

namespace Dalrotix.Core.Accessibility.Lang
{
	/// <summary>
	/// The primary language subtags accepted as valid, loaded once from an embedded resource.
	/// </summary>
	internal static class LanguageSubtags
	{
		/// <summary>
		/// The resource is read on first use only; Lazy's default mode makes that load thread-safe
		/// and runs it once.
		/// </summary>
		private static readonly Lazy<FrozenSet<string>> Subtags = new(Load);

		public static IReadOnlySet<string> All => Subtags.Value;

		/// <summary>
		/// The primary subtag: everything before the first hyphen, trimmed and lowercased.
		/// </summary>
		public static string PrimarySubtag(string value)
		{
			var trimmed = value.Trim();
			var hyphen = trimmed.IndexOf('-', StringComparison.Ordinal);
			// For " EN-gb " this gives "en"; a value starting with a hyphen gives an empty subtag.
			return (hyphen < 0 ? trimmed : trimmed[..hyphen]).ToLowerInvariant();
		}

		/// <summary>
		/// A blank value is not valid; otherwise the primary subtag must be empty or listed.
		/// </summary>
		public static bool IsValid(string value)
		{
			if (value.Trim().Length == 0)
			{
				return false;
			}

			var subtag = PrimarySubtag(value);
			// An empty primary subtag, as in "-x", counts as valid.
			return subtag.Length == 0 || Subtags.Value.Contains(subtag);
		}

		private static FrozenSet<string> Load()
		{
			using var stream = typeof(LanguageSubtags).Assembly.GetManifestResourceStream(
				"Dalrotix.Core.Accessibility.Lang.language-subtags.txt")
				?? throw new InvalidOperationException("The embedded language subtag table is missing.");

			using var reader = new StreamReader(stream);
			var builder = new HashSet<string>(StringComparer.Ordinal);
			// Lines are added exactly as read, without trimming or lowercasing, so the file must
			// hold lowercase subtags with no stray spaces to match PrimarySubtag output.
			while (reader.ReadLine() is { } line)
			{
				// Empty lines and lines starting with # are skipped as comments.
				if (line.Length > 0 && line[0] != '#')
				{
					builder.Add(line);
				}
			}

			return builder.ToFrozenSet(StringComparer.Ordinal);
		}
	}
}
