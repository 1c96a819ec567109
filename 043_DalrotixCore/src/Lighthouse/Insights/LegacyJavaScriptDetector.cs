/*
 * Finds legacy polyfill and transform code in script text by string search and estimates the bytes
 * it wastes. A lazily built Matcher turns the embedded JSON into numbered patterns and indexes
 * them by starting prefix and first character. Each corejs polyfill gets six textual alternatives,
 * and each of three Babel transforms gets literal strings. Detect jumps between candidate
 * positions, hand-parses alternatives there with the cursor helpers at the bottom, and flags
 * matched patterns. The flags yield a sorted name list and a byte estimate; byte input is first
 * stripped of its BOM and decoded.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Decides whether a script holds polyfills or transform helpers that a modern browser does not
/// need, and estimates how many bytes they cost. The data, modelled on Lighthouse's
/// <c>legacy-javascript</c> audit, is the embedded <c>LegacyJavaScriptData.json</c>: the polyfill
/// graph with its module sizes and dependencies, plus the per-polyfill module data.
///
/// <para>Matching is plain string searching rather than regular expressions.</para>
/// </summary>
public static class LegacyJavaScriptDetector
{
    public const string Version = "legacy-javascript 0.0.1";

    /// <summary>
    /// Must equal the manifest name of the embedded JSON; Load throws InvalidOperationException
    /// when the assembly has no resource by this name.
    /// </summary>
    private const string ResourceName = "Dalrotix.Core.Lighthouse.Insights.LegacyJavaScriptData.json";

    /// <summary>
    /// Bodies of more than this many bytes are decoded into an array of their own rather than one
    /// rented from the shared pool.
    /// </summary>
    private const int MaxPooledChars = 1048576;

    /// <summary>
    /// Lazy&lt;T&gt; built from a delegate alone runs Load once even under concurrent first access,
    /// and an exception from Load is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Matcher> Instance = new(Load);

    /// <summary>
    /// The same four characters IsLineTerminator tests; EsShimsLength uses this set to find where
    /// the current line ends.
    /// </summary>
    private static readonly SearchValues<char> LineTerminators = SearchValues.Create("\n\r\u2028\u2029");

    /// <summary>The pattern names: corejs polyfills in the data file's order, then the three Babel transforms.</summary>
    public static IReadOnlyList<string> PatternNames => Instance.Value.Names;

    /// <summary>How many entries the polyfill module data holds.</summary>
    public static int ModuleDataCount => Instance.Value.ModuleDataCount;

    /// <summary>The polyfill graph's cap on the estimated polyfill bytes.</summary>
    public static int MaxPolyfillBytes => Instance.Value.MaxSize;

    /// <summary>Scans decoded script text.</summary>
    public static Result Detect(ReadOnlySpan<char> content) => Instance.Value.Detect(content);

    /// <summary>UTF-8 bytes, with or without a leading BOM.</summary>
    public static Result Detect(ReadOnlySpan<byte> utf8)
    {
        // The BOM is dropped before measuring and decoding, so the reported Length matches
        // Utf16Length and U+FEFF never reaches the scan.
        utf8 = WithoutBom(utf8);

        // UTF-8 never decodes to more UTF-16 chars than it has bytes, so a buffer of utf8.Length
        // chars always holds the whole decoded text.
        if (utf8.Length <= MaxPooledChars)
        {
            // Rent may hand back a longer array than asked for, which is why only the first
            // written chars are scanned.
            var pooled = ArrayPool<char>.Shared.Rent(Math.Max(1, utf8.Length));

            try
            {
                var written = Encoding.UTF8.GetChars(utf8, pooled);
                return Instance.Value.Detect(pooled.AsSpan(0, written));
            }
            finally
            {
                // Returned in finally so the buffer goes back to the pool even when Detect throws;
                // the Result keeps only names and numbers, never the buffer.
                ArrayPool<char>.Shared.Return(pooled);
            }
        }

        // Uninitialized memory is fine here because only the span GetChars fills is read.
        var oversized = GC.AllocateUninitializedArray<char>(utf8.Length);
        return Instance.Value.Detect(oversized.AsSpan(0, Encoding.UTF8.GetChars(utf8, oversized)));
    }

    /// <summary>The UTF-16 length the Result's Length member reports, without decoding.</summary>
    public static int Utf16Length(ReadOnlySpan<byte> utf8) => Encoding.UTF8.GetCharCount(WithoutBom(utf8));

    private static ReadOnlySpan<byte> WithoutBom(ReadOnlySpan<byte> utf8) =>
        utf8.StartsWith("\uFEFF"u8) ? utf8[3..] : utf8;

    /// <param name="Matches">The names of the patterns found, in ordinal order.</param>
    public sealed record Result(IReadOnlyList<string> Matches, long EstimatedByteSavings, int Length);

    private static Matcher Load()
    {
        using var stream = typeof(LegacyJavaScriptDetector).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        // The document is disposed on return, which works because the Matcher constructor copies
        // every value it needs into its own strings, lists and arrays.
        using var document = JsonDocument.Parse(stream);
        return new Matcher(document.RootElement);
    }

    /// <summary>
    /// Each corejs polyfill gets one alternative of each of the first six kinds; Literal is used
    /// only for the Babel transform strings.
    /// </summary>
    private enum Kind
    {
        /// <summary><c>obj.prop = …</c> with at most one whitespace character before the equals sign.</summary>
        Assign,
        /// <summary><c>obj[&quot;prop&quot;] = …</c> or <c>obj[&#39;prop&#39;] = …</c>.</summary>
        BracketAssign,
        /// <summary><c>defineProperty(obj,&quot;prop&quot;</c> or with one whitespace after the comma.</summary>
        DefineProperty,
        /// <summary><c>(obj,{prop:…},{prop</c> within one line.</summary>
        EsShims,
        /// <summary><c>{target:&quot;obj&quot;…},{prop:</c> — the last occurrence before the next <c>;</c>.</summary>
        CoreJsTarget,
        /// <summary>The module path followed by <c>.js&quot;</c> or <c>&quot;</c>.</summary>
        Module,
        /// <summary>a bare string, matched anywhere the search finds it.</summary>
        Literal
    }

    /// <summary>
    /// Pattern indexes Names, _modules and the per-scan flags; Object holds the object path, the
    /// path without ".prototype" for CoreJsTarget, the module path for Module or the text for
    /// Literal, and Property is empty for literals.
    /// </summary>
    private sealed record Alternative(int Pattern, Kind Kind, string Object, string Property);

    private sealed class Matcher
    {
        private const string ClassesName = "@babel/plugin-transform-classes";

        private const string RegeneratorName = "@babel/plugin-transform-regenerator";

        private const string SpreadName = "@babel/plugin-transform-spread";

        /// <summary>
        /// Names and _modules are parallel: the constructor and AddLiteral always append to both
        /// together, so one index is one pattern.
        /// </summary>
        public readonly List<string> Names = [];

        /// <summary>
        /// Counts every polyfillModuleData entry, including the non-corejs ones the constructor
        /// skips, so it can exceed the number of corejs names.
        /// </summary>
        public readonly int ModuleDataCount;

        /// <summary>
        /// Caps only the summed graph module sizes; the transform estimates are added after the
        /// cap.
        /// </summary>
        public readonly int MaxSize;

        /// <summary>
        /// Per pattern, the graph module indices its polyfill pulls in, or null when the graph
        /// lists none and for the three transforms.
        /// </summary>
        private readonly List<int[]?> _modules = [];

        private readonly int[] _moduleSizes;

        private readonly int _classes;

        private readonly int _regenerator;

        private readonly int _spread;

        /// <summary>
        /// Groups keep insertion order, so at a given character the alternatives are tried polyfill
        /// by polyfill in data order, and within one polyfill in the order they were added.
        /// </summary>
        private readonly Dictionary<char, Alternative[]> _byFirstChar;

        /// <summary>
        /// Holds prefixes of at most four chars; a hit only marks a candidate position, and
        /// MatchLength decides whether anything really matches there.
        /// </summary>
        private readonly SearchValues<string> _starts;

        public Matcher(JsonElement root)
        {
            var graph = root.GetProperty("polyfillGraphData");
            _moduleSizes = [.. graph.GetProperty("moduleSizes").EnumerateArray().Select(e => e.GetInt32())];
            MaxSize = graph.GetProperty("maxSize").GetInt32();
            var dependencies = graph.GetProperty("dependencies");

            var alternatives = new List<Alternative>();
            var starts = new HashSet<string>(StringComparer.Ordinal);

            foreach (var entry in root.GetProperty("polyfillModuleData").EnumerateArray())
            {
                ModuleDataCount++;

                // Entries without "corejs", or with it false, are counted but get no pattern;
                // GetBoolean throws if the value is not a JSON boolean.
                if (!entry.TryGetProperty("corejs", out var corejs) || !corejs.GetBoolean())
                {
                    continue;
                }

                var name = entry.GetProperty("name").GetString()!;
                var modules = entry.GetProperty("modules");
                // Only the first module path of each entry becomes a Module alternative.
                var module = modules[0].GetString()!;
                // Splits at the last dot: "Array.prototype.at" gives object "Array.prototype" and
                // property "at".
                var ordinal = name.LastIndexOf('.');

                if (ordinal < 0)
                {
                    throw new InvalidOperationException($"Polyfill {name} has no object part.");
                }

                var obj = name[..ordinal];
                var property = name[(ordinal + 1)..];
                var pattern = Names.Count;

                Names.Add(name);
                // Dependencies are looked up by the full polyfill name; a missing key leaves null,
                // so that polyfill adds no graph bytes.
                _modules.Add(dependencies.TryGetProperty(name, out var included)
                    ? [.. included.EnumerateArray().Select(e => e.GetInt32())]
                    : null);

                alternatives.Add(new Alternative(pattern, Kind.Assign, obj, property));
                alternatives.Add(new Alternative(pattern, Kind.BracketAssign, obj, property));
                alternatives.Add(new Alternative(pattern, Kind.DefineProperty, obj, property));
                alternatives.Add(new Alternative(pattern, Kind.EsShims, obj, property));
                // Removes every ".prototype", so "Array.prototype.at" is searched as
                // {target:"Array"… with property "at".
                alternatives.Add(new Alternative(pattern, Kind.CoreJsTarget,
                    obj.Replace(".prototype", "", StringComparison.Ordinal), property));
                alternatives.Add(new Alternative(pattern, Kind.Module, module, property));

                // Assign and BracketAssign matches begin with the object's first segment, EsShims
                // with "(" before it, Module with the module path; these are what the prefix
                // search must find.
                var assigned = obj.Split('.')[0];
                starts.Add(assigned);
                starts.Add("(" + assigned);
                starts.Add(module);
            }

            // DefineProperty and CoreJsTarget matches begin with fixed text, so one prefix each
            // serves every polyfill.
            starts.Add("defineProperty(");
            starts.Add("{target:");

            // Added after the loop, so the transforms follow all corejs polyfills in Names.
            _classes = AddLiteral(alternatives, starts, ClassesName, "Cannot call a class as a function");
            _regenerator = AddLiteral(alternatives, starts, RegeneratorName, "Generator is already running");
            // A second literal for the same regenerator pattern: either string sets its flag.
            alternatives.Add(new Alternative(_regenerator, Kind.Literal, "regeneratorRuntime", ""));
            starts.Add("regeneratorRuntime");
            _spread = AddLiteral(alternatives, starts, SpreadName, "Invalid attempt to spread non-iterable instance");

            _byFirstChar = alternatives
                .GroupBy(FirstChar)
                .ToDictionary(g => g.Key, g => g.ToArray());
            // Longer strings are cut to their first four chars, so "Array" and "Arrow" both reach
            // the search as "Arr" plus one char each, and duplicates are dropped.
            _starts = SearchValues.Create([.. starts.Select(s => s.Length > 4 ? s[..4] : s).Distinct()], StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the new pattern's index and gives it null modules, so its bytes come only from
        /// the formulas in EstimateWastedBytes.
        /// </summary>
        private int AddLiteral(List<Alternative> alternatives, HashSet<string> starts, string name, string literal)
        {
            var pattern = Names.Count;

            Names.Add(name);
            _modules.Add(null);
            alternatives.Add(new Alternative(pattern, Kind.Literal, literal, ""));
            starts.Add(literal);
            return pattern;
        }

        /// <summary>
        /// Must agree with where each kind's match begins, since Detect finds alternatives by the
        /// character at the hit.
        /// </summary>
        private static char FirstChar(Alternative a) => a.Kind switch
        {
            Kind.DefineProperty => 'd',
            Kind.EsShims => '(',
            Kind.CoreJsTarget => '{',
            _ => a.Object[0]
        };

        public Result Detect(ReadOnlySpan<char> content)
        {
            if (content.IsEmpty)
            {
                // Empty text returns no matches, zero savings and zero length.
                return new Result([], 0, 0);
            }

            // Flags are allocated per call, so Detect never writes to the shared matcher.
            var seen = new bool[Names.Count];
            var i = 0;

            while (i < content.Length)
            {
                var hit = content[i..].IndexOfAny(_starts);

                if (hit < 0)
                {
                    break;
                }

                var at = i + hit;
                // Advancing by one by default steps past a candidate no alternative accepts, so
                // the loop always makes progress.
                i = at + 1;

                // A prefix can hit where no group exists, for instance "defineProperty(" when the
                // data has no corejs entries.
                if (!_byFirstChar.TryGetValue(content[at], out var alternatives))
                {
                    continue;
                }

                foreach (var alternative in alternatives)
                {
                    var length = MatchLength(content, at, alternative);

                    if (length > 0)
                    {
                        seen[alternative.Pattern] = true;
                        // Resumes after the match, so text inside a match is never rescanned and
                        // only the first accepted alternative counts at a position.
                        i = at + length;
                        break;
                    }
                }
            }

            var matches = new List<string>();

            for (var p = 0; p < seen.Length; p++)
            {
                if (seen[p])
                {
                    matches.Add(Names[p]);
                }
            }

            // Sorting ordinally makes the list independent of the data file's order.
            matches.Sort(StringComparer.Ordinal);
            return new Result(matches, EstimateWastedBytes(content, seen), content.Length);
        }

        /// <summary>
        /// Module indices are unioned, so a module shared by two matched polyfills counts once:
        /// [1,2] and [2,3] sum sizes of modules 1, 2 and 3.
        /// </summary>
        private long EstimateWastedBytes(ReadOnlySpan<char> content, bool[] seen)
        {
            HashSet<int>? included = null;

            for (var p = 0; p < seen.Length; p++)
            {
                if (seen[p] && _modules[p] is { } modules)
                {
                    (included ??= []).UnionWith(modules);
                }
            }

            long wasted = 0;

            foreach (var module in included ?? [])
            {
                wasted += _moduleSizes[module];
            }

            wasted = Math.Min(wasted, MaxSize);

            if (seen[_classes])
            {
                // "_classCallCheck()" is 17 chars, so three occurrences of _classCallCheck give
                // 1000 + 2 × 17 = 1034.
                wasted += 1000 + (content.Count("_classCallCheck".AsSpan()) - 1) * "_classCallCheck()".Length;
            }

            if (seen[_regenerator])
            {
                // Each counted regenerator wrap adds a flat 80 bytes.
                wasted += CountRegeneratorWraps(content) * 80;
            }

            if (seen[_spread])
            {
                // "_toConsumableArray()" is 20 chars, so two spread applies give 1169 + 40 = 1209.
                wasted += 1169 + CountSpreadApplies(content) * "_toConsumableArray()".Length;
            }

            return wasted;
        }

        /// <summary>
        /// Counts <c>regeneratorRuntime</c> followed by an optional <c>(</c>, an optional <c>)</c>,
        /// a dot, an optional <c>a</c> and <c>wrap</c>.
        /// </summary>
        private static int CountRegeneratorWraps(ReadOnlySpan<char> content)
        {
            var count = 0;
            var i = 0;

            while (content[i..].IndexOf("regeneratorRuntime", StringComparison.Ordinal) is >= 0 and var h)
            {
                // The cursor skips past each found name, so counts never overlap and a name
                // without a following wrap is still consumed.
                i += h + "regeneratorRuntime".Length;

                if (i < content.Length && content[i] == '(')
                {
                    i++;
                }

                if (i < content.Length && content[i] == ')')
                {
                    i++;
                }

                if (i < content.Length && content[i] == '.')
                {
                    i++;

                    if (i < content.Length && content[i] == 'a')
                    {
                        i++;
                    }

                    // Counts "regeneratorRuntime().awrap" and "regeneratorRuntime.wrap", not
                    // "regeneratorRuntime.mark"; at the text's end the slice is empty and
                    // StartsWith is false.
                    if (content[i..].StartsWith("wrap", StringComparison.Ordinal))
                    {
                        count++;
                        i += 4;
                    }
                }
            }

            return count;
        }

        /// <summary><c>.apply(void 0,_toConsumableArray</c> or with one whitespace before <c>_toConsumableArray</c>.</summary>
        private static int CountSpreadApplies(ReadOnlySpan<char> content)
        {
            var count = 0;
            var i = 0;

            while (content[i..].IndexOf(".apply(void 0,", StringComparison.Ordinal) is >= 0 and var h)
            {
                i += h + ".apply(void 0,".Length;

                if (content[i..].StartsWith("_toConsumableArray", StringComparison.Ordinal))
                {
                    count++;
                    i += "_toConsumableArray".Length;
                }
                else if (i < content.Length && IsJsWhitespace(content[i]) &&
                         content[(i + 1)..].StartsWith("_toConsumableArray", StringComparison.Ordinal))
                {
                    count++;
                    i += 1 + "_toConsumableArray".Length;
                }
            }

            return count;
        }
    }

    /// <summary>The length of the match at <paramref name="start"/>, or 0.</summary>
    private static int MatchLength(ReadOnlySpan<char> s, int start, Alternative a)
    {
        // Each case returns the count of chars consumed from start, which Detect adds to start to
        // resume scanning.
        switch (a.Kind)
        {
            case Kind.Assign:
            {
                // "Array.prototype.at=" matches from start 0: Object reaches 15, the dot 16, "at"
                // 18, and AssignTail checks the equals sign there.
                var i = Object(s, start, a.Object);

                return i >= 0 && Char(s, ref i, '.') && Word(s, ref i, a.Property) ? AssignTail(s, start, i) : 0;
            }

            case Kind.BracketAssign:
            {
                var i = Object(s, start, a.Object);

                return i >= 0 && Char(s, ref i, '[') && Quoted(s, ref i, a.Property) && Char(s, ref i, ']')
                    ? AssignTail(s, start, i)
                    : 0;
            }

            case Kind.DefineProperty:
            {
                var i = start;

                // The object must follow "defineProperty(" directly, and the comma must follow the
                // object.
                if (!Word(s, ref i, "defineProperty(") || (i = Object(s, i, a.Object)) < 0 || !Char(s, ref i, ','))
                {
                    return 0;
                }

                if (i < s.Length && IsJsWhitespace(s[i]))
                {
                    i++;
                }

                return Quoted(s, ref i, a.Property) ? i - start : 0;
            }

            case Kind.EsShims:
                return EsShimsLength(s, start, a);

            case Kind.CoreJsTarget:
                return CoreJsTargetLength(s, start, a);

            case Kind.Module:
            {
                var i = start;

                if (!Word(s, ref i, a.Object))
                {
                    return 0;
                }

                // "core-js/modules/es.array.at.js\"" consumes the path plus 4 chars; a path
                // followed directly by a quote consumes it plus 1.
                return s[i..].StartsWith(".js\"", StringComparison.Ordinal) ? i + 4 - start :
                    i < s.Length && s[i] == '"' ? i + 1 - start : 0;
            }

            default:
                // Literal is the only kind left in the default branch.
                return s[start..].StartsWith(a.Object, StringComparison.Ordinal) ? a.Object.Length : 0;
        }
    }

    /// <summary>The length up to and including an equals sign with at most one whitespace before it, or 0.</summary>
    private static int AssignTail(ReadOnlySpan<char> s, int start, int i)
    {
        if (i < s.Length && IsJsWhitespace(s[i]) && EqualsNotEquals(s, i + 1))
        {
            return i + 3 - start;
        }

        // With s[i] '=' and s[i + 1] 'f' this gives i + 2 − start; for " =f", one whitespace then
        // equals, the branch above gives i + 3 − start.
        return EqualsNotEquals(s, i) ? i + 2 - start : 0;
    }

    /// <summary>An equals sign with a character after it that is not another equals sign.</summary>
    private static bool EqualsNotEquals(ReadOnlySpan<char> s, int i) =>
        i + 1 < s.Length && s[i] == '=' && s[i + 1] != '=';

    /// <summary><c>(obj,{prop:…},{prop</c>, the closing brace found on the same line.</summary>
    private static int EsShimsLength(ReadOnlySpan<char> s, int start, Alternative a)
    {
        var i = start;

        if (!Char(s, ref i, '(') || (i = Object(s, i, a.Object)) < 0 || !Char(s, ref i, ','))
        {
            return 0;
        }

        // Any run of whitespace may follow the comma here, unlike DefineProperty's single one.
        while (i < s.Length && IsJsWhitespace(s[i]))
        {
            i++;
        }

        if (!Char(s, ref i, '{') || !Word(s, ref i, a.Property) || !Char(s, ref i, ':'))
        {
            return 0;
        }

        // The body runs to the end of the line.
        var lineEnd = s[i..].IndexOfAny(LineTerminators);
        // Without a line terminator the rest of the text is the line.
        var line = lineEnd < 0 ? s[i..] : s[i..(i + lineEnd)];

        // Each pass cuts the line at its last brace, so braces are tried from the line's end
        // backward and the furthest "},{prop" wins.
        while (line.LastIndexOf('}') is >= 0 and var h)
        {
            line = line[..h];
            var j = i + h + 1;

            if (!Char(s, ref j, ','))
            {
                // A brace not followed by a comma moves on to the next earlier brace.
                continue;
            }

            while (j < s.Length && IsJsWhitespace(s[j]))
            {
                j++;
            }

            if (Char(s, ref j, '{') && Word(s, ref j, a.Property))
            {
                return j - start;
            }
        }

        return 0;
    }

    /// <summary><c>{target:"target"},...,{polyfill:</c>, the last occurrence before the next semicolon.</summary>
    private static int CoreJsTargetLength(ReadOnlySpan<char> s, int start, Alternative a)
    {
        var i = start;

        if (!Word(s, ref i, "{target:") || !Quoted(s, ref i, a.Object))
        {
            return 0;
        }

        var semicolon = s[i..].IndexOf(';');
        var body = semicolon < 0 ? s[i..] : s[i..(i + semicolon)];
        var needle = "},{" + a.Property + ":";
        // For {target:"Array",proto:!0},{at:function the needle is "},{at:", and the length ends
        // just after its colon.
        var at = body.LastIndexOf(needle.AsSpan(), StringComparison.Ordinal);

        return at < 0 ? 0 : i + at + needle.Length - start;
    }

    /// <summary>
    /// The position after <paramref name="obj"/>, where a '.' in it stands for any character but a
    /// line terminator, or -1.
    /// </summary>
    private static int Object(ReadOnlySpan<char> s, int i, string obj)
    {
        // Too little text left means no match, so later indexing stays in range.
        if (i + obj.Length > s.Length)
        {
            return -1;
        }

        for (var c = 0; c < obj.Length; c++)
        {
            var u = s[i + c];

            // A dot in obj accepts any char but a line terminator, so "Array.prototype" also
            // matches "Array_prototype".
            if (obj[c] == '.' ? IsLineTerminator(u) : u != obj[c])
            {
                return -1;
            }
        }

        return i + obj.Length;
    }

    /// <summary>A word between two quotes, each <c>"</c> or <c>&#39;</c>, advancing past the closing quote.</summary>
    private static bool Quoted(ReadOnlySpan<char> s, ref int i, string word)
    {
        var j = i;

        // The opening and closing quotes may differ, and dots in the word are wildcards too,
        // through Object.
        if (j >= s.Length || s[j] is not ('"' or '\''))
        {
            return false;
        }

        j = Object(s, j + 1, word);

        if (j < 0 || j >= s.Length || s[j] is not ('"' or '\''))
        {
            return false;
        }

        i = j + 1;
        return true;
    }

    private static bool Word(ReadOnlySpan<char> s, ref int i, string word)
    {
        // At the text's end the slice is empty and no nonempty word matches.
        if (!s[i..].StartsWith(word, StringComparison.Ordinal))
        {
            return false;
        }

        i += word.Length;
        return true;
    }

    private static bool Char(ReadOnlySpan<char> s, ref int i, char c)
    {
        // Fails without moving i, so callers can chain checks and stop at the first failure.
        if (i >= s.Length || s[i] != c)
        {
            return false;
        }

        i++;
        return true;
    }

    private static bool IsLineTerminator(char c) => c is '\n' or '\r' or '\u2028' or '\u2029';

    /// <summary>The JavaScript WhiteSpace and LineTerminator characters.</summary>
    internal static bool IsJsWhitespace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' '
        or '\u00A0' or '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029' or
        '\u202F' or '\u205F' or '\u3000' or '\uFEFF';
}
