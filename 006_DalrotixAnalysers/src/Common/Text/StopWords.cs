/*
 * Loads per-language stop word lists once and tells whether a word is a stop word for a language
 * code. The shared instance is built on first access to Instance. Its constructor reads an
 * embedded text file for each listed code into a case-insensitive frozen set, then adds span-keyed
 * views over the same sets. Both codes and words match ignoring case.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Text;
using Dalrotix.Common.Memory;

namespace Dalrotix.Analysers.Common.Text
{
	public sealed class StopWords
	{
		private StopWords()
		{
			// The span lookups below are built from these sets, so the sets must be loaded first.
			LanguageStopWords = PrepareLanguageStopWordsDictionary();
			AddLanguageStopWords();

			var lookup = new Dictionary<string, FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>>>();
			foreach (var (k, v) in LanguageStopWords)
			{
				// The sets use OrdinalIgnoreCase, which also compares spans, so a span word
				// follows the same case rules as a string word without allocating.
				lookup[k] = v.GetAlternateLookup<ReadOnlySpan<char>>();
			}

			LanguageStopWordsSpanLookup = lookup.AsReadOnly();
		}

		private IReadOnlyDictionary<string, FrozenSet<string>> LanguageStopWords { get; }

		private IReadOnlyDictionary<string, FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>>>
			LanguageStopWordsSpanLookup { get; }

		/// <summary>
		/// Building the instance reads every resource file, so a missing file makes the Instance
		/// access throw.
		/// </summary>
		private static readonly Lazy<StopWords> StopWordsInstance = new(() => new StopWords());

		/// <summary>
		/// Stop words by language code. Values from Google - https://code.google.com/archive/p/stop-words/
		/// </summary>
		private static IReadOnlyList<string> LanguageCodes { get; } =
		[
			"ar",
			"da",
			"de",
			"en",
			"es",
			"fi",
			"fr",
			"hu",
			"id",
			"it",
			"ko",
			"nb",
			"nl",
			"no",
			"pl",
			"pt",
			"ru",
			"sv",
			"zh"
		];

		public static StopWords Instance => StopWordsInstance.Value;

		public bool ContainsStopWordForLanguage(string languageCode) => LanguageStopWords.ContainsKey(languageCode);

		/// <summary>
		/// Both overloads return false for a language code with no list, such as "xx", before any
		/// word is checked.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool StopWord(string word, string languageCode) =>
			LanguageStopWords.TryGetValue(languageCode, out var stopWords) && stopWords
				.Contains(word);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool StopWord(ReadOnlySpan<char> word, string languageCode) =>
			LanguageStopWordsSpanLookup.TryGetValue(languageCode, out var stopWords) &&
			stopWords.Contains(word);

		/// <summary>
		/// Compares each word with every stop word using invariant-culture, case-insensitive
		/// comparison, so cost grows with words times list size. Each match adds one, and an
		/// unlisted language returns 0.
		/// </summary>
		public int CountStopWords(List<ReadOnlyMemory<char>> words, string languageCode)
		{
			if (!LanguageStopWords.TryGetValue(languageCode, out var stopWords))
			{
				return 0;
			}

			var count = 0;
			foreach (var word in words)
			{
				foreach (var stopWord in stopWords)
				{
					if (word.Span.CompareTo(stopWord.AsSpan(), StringComparison.InvariantCultureIgnoreCase) == 0)
					{
						count++;
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Gives the same kind of count through the hashed set, but makes a new string from each
		/// word first; an unlisted language also gives 0.
		/// </summary>
		public int CountStopWordsHashLookup(List<ReadOnlyMemory<char>> words, string languageCode)
		{
			var count = 0;
			foreach (var word in words)
			{
				if (StopWord(word.ToString(), languageCode))
				{
					count++;
				}
			}

			return count;
		}

		private static IReadOnlyDictionary<string, FrozenSet<string>> PrepareLanguageStopWordsDictionary()
		{
			var stopWordsDictionary =
				new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

			// Every code gets an empty set first, so a language whose file has no usable lines
			// still counts as supported.
			foreach (var languageCode in LanguageCodes)
			{
				stopWordsDictionary.TryAdd(
					languageCode,
					new HashSet<string>(StringComparer.OrdinalIgnoreCase));
			}

			foreach (var languageCode in LanguageCodes)
			{
				AddStopWordsToSet(stopWordsDictionary[languageCode], languageCode);
			}

			// convert HashSet<string> to FrozenSet<string>
			var frozenDictionary = new Dictionary<string, FrozenSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (var (key, value) in stopWordsDictionary)
			{
				frozenDictionary[key] = value.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
			}

			return frozenDictionary.AsReadOnly();
		}

		private static void AddLanguageStopWords()
		{
			// placeholder so additional stop words can be added for each language in future if required
		}

		private static void AddStopWordsToSet(HashSet<string> words, string lang)
		{
			var stopWordsStream = GetManifestResourceString("Common.Text.Resources.stopwords-" + lang + ".txt");
			var stopWords = stopWordsStream.SplitLines();
			foreach (ReadOnlySpan<char> stopWord in stopWords)
			{
				// Lines starting with # and blank lines are not stop words.
				if (!stopWord.StartsWith("#") && !stopWord.IsWhiteSpace())
				{
					words.Add(stopWord.ToString());
				}
			}
		}

		private static string GetManifestResourceString(string name, Encoding? encoding = null)
		{
			encoding ??= Encoding.UTF8;
			// For "en" the name becomes the IAssemblyMarker namespace followed by
			// ".Common.Text.Resources.stopwords-en.txt"; text is read as UTF-8 unless another
			// encoding is passed.
			var manifest = $"{typeof(IAssemblyMarker).Namespace}.{name}";
			using var stream = typeof(IAssemblyMarker).Assembly.GetManifestResourceStream(manifest)
			                   ?? throw new ArgumentException("Unable to load Resource " + manifest +
			                                                  ". Check test project", nameof(name));
			using var r = new StreamReader(stream, encoding);
			return r.ReadToEnd();
		}
	}
}
