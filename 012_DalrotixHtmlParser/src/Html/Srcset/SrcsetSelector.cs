/*
 * Picks the srcset image a browser would load and evaluates the media queries that choose it.
 * TrySelect runs a fixed pipeline: Parse splits srcset into candidates that keep the URL's
 * offsets, TryDescriptors reads each candidate's w/x/h descriptors, and for width descriptors
 * SourceSize turns the sizes attribute into a slot width, using TryMatchMedia and TryLength. Every
 * candidate then gets a density, and the one whose density best covers the device pixel ratio
 * wins. Nothing is allocated for URLs; the caller gets back a Range into its own srcset span.
 */
using System.Globalization;

namespace Dalrotix.HtmlParser.Html.Srcset;

/// <summary>
/// Picks the image a browser would load from an img or source element's srcset, for a given
/// viewport width and device pixel ratio (HTML "select an image source" rules).
/// </summary>
public static class SrcsetSelector
{
    /// <summary>
    /// em and rem are both taken as 16 CSS pixels, the usual browser default, whatever fonts the
    /// page sets.
    /// </summary>
    private const double PixelsPerEm = 16d;

    /// <summary>
    /// Start..End are offsets of the URL inside srcset. Width is 0 without a w descriptor. Density
    /// holds the x value or, in width mode, the computed width/slot ratio. FromSrc marks the extra
    /// 1x entry made from the src attribute, which has an empty range.
    /// </summary>
    private readonly record struct Candidate(int Start, int End, double Width, double Density, bool FromSrc);

    /// <summary>
    /// Parses <paramref name="srcset" /> and selects a candidate. Returns false when srcset holds no
    /// valid candidate. hasMatch is true when the chosen image is a srcset candidate, whose URL is
    /// at <paramref name="range" /> within srcset; false when the src attribute wins.
    /// </summary>
    /// <param name="src">The element's src attribute (may be empty); it counts as a 1x candidate.</param>
    /// <param name="sizes">The sizes attribute; "auto" uses the width attribute on lazy images.</param>
    public static bool TrySelect(ReadOnlySpan<char> src, ReadOnlySpan<char> srcset, ReadOnlySpan<char> sizes, int widthAttribute, bool isLazy,
        int viewportWidth, double devicePixelRatio, out Range range, out bool hasMatch)
    {
        // Both outs are set first, so every return path leaves them defined; hasMatch stays false
        // both on failure and when src wins.
        range = default;
        hasMatch = false;

        var candidates = Parse(srcset);
        if (candidates.Count == 0)
        {
            return false;
        }

        // One width candidate switches the whole set to width mode, where densities come from the
        // slot width rather than from x descriptors.
        var hasWidths = candidates.Exists(c => c.Width > 0);
        if (hasWidths)
        {
            // Example: widths 480w and 800w, no sizes and a 400 px viewport give a slot of 400, so
            // the densities are 1.2 and 2.0.
            var sourceSize = SourceSize(sizes, widthAttribute, isLazy, viewportWidth);
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // Candidates without a width next to width candidates are dropped, as browsers do.
                candidates[i] = candidate with { Density = candidate.Width > 0 && sourceSize > 0 ? candidate.Width / sourceSize : 0 };
            }

            // This removes the candidates without a width, and removes all of them when the slot
            // width is not positive; a sizes entry of "0", for example, yields 0.
            candidates.RemoveAll(c => c.Density <= 0);
        }
        else if (!src.Trim().IsEmpty && !candidates.Exists(c => c.Density == 1d))
        {
            // In density mode src joins as a 1x candidate, but only when srcset has no 1x of its
            // own, so an explicit 1x in srcset takes precedence over src.
            candidates.Add(new Candidate(0, 0, 0, 1d, true));
        }

        // Reached only in width mode when every candidate was removed: srcset parsed, yet no image
        // was chosen from it.
        if (candidates.Count == 0)
        {
            return true;
        }

        // A ratio of zero or below is read as 1x.
        var ratio = devicePixelRatio > 0 ? devicePixelRatio : 1d;
        Candidate? best = null;
        // Takes the smallest density that still reaches the ratio; the strict comparison keeps the
        // earlier candidate on ties. With 1.2 and 2.0 at ratio 2, 2.0 wins.
        foreach (var candidate in candidates)
        {
            if (candidate.Density >= ratio && (best == null || candidate.Density < best.Value.Density))
            {
                best = candidate;
            }
        }

        // When no candidate reaches the ratio, the largest density is used; at ratio 3, 2.0 wins.
        if (best == null)
        {
            foreach (var candidate in candidates)
            {
                if (best == null || candidate.Density > best.Value.Density)
                {
                    best = candidate;
                }
            }
        }

        // The candidate list is non-empty here, so one of the two loops has set best.
        var chosen = best!.Value;
        // When the winner is src, range stays default and hasMatch stays false, yet the method
        // still returns true.
        if (!chosen.FromSrc)
        {
            range = new Range(chosen.Start, chosen.End);
            hasMatch = true;
        }

        return true;
    }

    /// <summary>
    /// Evaluates a media query list (e.g. "(min-width: 800px)", "screen and (max-width: 40em)")
    /// for a screen of the given width. Returns false when the query uses a feature that cannot be
    /// judged from the width alone.
    /// </summary>
    public static bool TryMatchMedia(ReadOnlySpan<char> media, int viewportWidth, out bool matches)
    {
        // A blank media list matches every screen.
        matches = false;
        media = media.Trim();
        if (media.IsEmpty)
        {
            matches = true;
            return true;
        }

        // The list matches when any query matches. A single query that cannot be judged makes the
        // whole list undecided, even if another query matches.
        foreach (var query in media.ToString().Split(','))
        {
            if (!TryMatchQuery(query.Trim(), viewportWidth, out var queryMatches))
            {
                return false;
            }

            matches |= queryMatches;
        }

        return true;
    }

    private static bool TryMatchQuery(string query, int viewportWidth, out bool matches)
    {
        matches = false;
        // Spaces are put around the parentheses so "(min-width:800px)" and "( min-width: 800px )"
        // split into the same tokens: "(", "min-width:800px" or "min-width:", "800px", ")".
        var tokens = query.ToLowerInvariant().Replace("(", " ( ").Replace(")", " ) ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var negate = false;
        var result = true;
        var i = 0;
        // "only" is skipped. "not" inverts the final result of the whole query, so "not print"
        // matches.
        if (i < tokens.Length && (tokens[i] == "not" || tokens[i] == "only"))
        {
            negate = tokens[i] == "not";
            i++;
        }

        // An optional media type is read next. print and speech never match a screen, and an
        // unknown type makes the query undecidable.
        if (i < tokens.Length && tokens[i] != "(")
        {
            switch (tokens[i])
            {
                case "all":
                case "screen":
                    break;
                case "print":
                case "speech":
                    result = false;
                    break;
                default:
                    return false;
            }

            i++;
            if (i < tokens.Length)
            {
                if (tokens[i] != "and")
                {
                    return false;
                }

                i++;
            }
        }

        // An empty query, such as one between two commas, skips this loop and matches.
        while (i < tokens.Length)
        {
            // ( feature : value )
            if (tokens[i] != "(" || i + 2 >= tokens.Length)
            {
                return false;
            }

            // The condition runs to the first ")" after i, and its tokens are joined without
            // spaces, e.g. "min-width:800px".
            var end = Array.IndexOf(tokens, ")", i);
            if (end < 0)
            {
                return false;
            }

            var condition = string.Concat(tokens[(i + 1)..end]);
            var colon = condition.IndexOf(':');
            if (colon < 0 || !TryLength(condition.AsSpan(colon + 1), viewportWidth, out var length))
            {
                return false;
            }

            // Only min-width and max-width can be judged. At width 1024, "min-width:800px" holds
            // because 1024 >= 800. Features are joined by "and", so one failing feature makes the
            // result false.
            switch (condition[..colon])
            {
                case "min-width":
                    result &= viewportWidth >= length;
                    break;
                case "max-width":
                    result &= viewportWidth <= length;
                    break;
                default:
                    return false;
            }

            i = end + 1;
            if (i < tokens.Length)
            {
                if (tokens[i] != "and")
                {
                    return false;
                }

                i++;
            }
        }

        matches = negate ? !result : result;
        return true;
    }

    private static List<Candidate> Parse(ReadOnlySpan<char> srcset)
    {
        var candidates = new List<Candidate>();
        var position = 0;
        while (position < srcset.Length)
        {
            // Leading white space and stray commas between candidates are skipped, so ", ,a.jpg"
            // starts at 'a'.
            while (position < srcset.Length && (char.IsWhiteSpace(srcset[position]) || srcset[position] == ','))
            {
                position++;
            }

            if (position >= srcset.Length)
            {
                break;
            }

            var start = position;
            // The URL runs to the next white space, and start always points at a character that is
            // neither white space nor a comma.
            while (position < srcset.Length && !char.IsWhiteSpace(srcset[position]))
            {
                position++;
            }

            var end = position;
            var descriptors = ReadOnlySpan<char>.Empty;
            // A URL that ends in commas, as in "a.jpg,b.jpg 2x" read up to "b.jpg" style
            // separators, has the trailing commas trimmed and gets no descriptors, so it becomes
            // 1x.
            if (srcset[end - 1] == ',')
            {
                while (end > start && srcset[end - 1] == ',')
                {
                    end--;
                }
            }
            else
            {
                var descriptorStart = position;
                var depth = 0;
                // Descriptors run to the next comma outside parentheses. In "a.jpg 1x, b.jpg 2x"
                // the first descriptor text is " 1x", and the next loop skips ", ".
                while (position < srcset.Length && (srcset[position] != ',' || depth > 0))
                {
                    depth += srcset[position] == '(' ? 1 : srcset[position] == ')' ? -1 : 0;
                    position++;
                }

                descriptors = srcset[descriptorStart..position];
            }

            // A candidate with invalid descriptors is dropped silently; the others are kept.
            if (end > start && TryDescriptors(descriptors, out var width, out var density))
            {
                candidates.Add(new Candidate(start, end, width, density, false));
            }
        }

        return candidates;
    }

    private static bool TryDescriptors(ReadOnlySpan<char> descriptors, out double width, out double density)
    {
        width = 0;
        density = 0;
        foreach (var descriptor in descriptors.ToString().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The last character is the unit and the rest must be a number; "1.5x" gives a density
            // of 1.5. A sign or an exponent fails, because NumberStyles.None and AllowDecimalPoint
            // allow neither.
            var unit = descriptor[^1];
            var number = descriptor.AsSpan(0, descriptor.Length - 1);
            switch (unit)
            {
                // w and x each count only when neither has been seen yet, so a repeated w or a mix
                // such as "480w 2x" invalidates the candidate through default.
                case 'w' when width == 0 && density == 0 && int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var w) && w > 0:
                    width = w;
                    break;
                case 'x' when width == 0 && density == 0 && double.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var x) && x > 0:
                    density = x;
                    break;
                // A positive h descriptor is accepted but has no effect on selection.
                case 'h' when int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var h) && h > 0:
                    break;
                default:
                    return false;
            }
        }

        // A candidate without a w or x descriptor counts as 1x.
        if (width == 0 && density == 0)
        {
            density = 1d;
        }

        return true;
    }

    /// <summary>
    /// The slot width in CSS pixels from the sizes attribute: the length of the first entry whose
    /// media condition matches, else 100vw.
    /// </summary>
    private static double SourceSize(ReadOnlySpan<char> sizes, int widthAttribute, bool isLazy, int viewportWidth)
    {
        foreach (var entry in sizes.ToString().Split(','))
        {
            // Blank entries are skipped.
            var text = entry.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // "auto" resolves only for lazy images that have a positive width attribute; otherwise
            // the next entry is tried.
            if (text.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (isLazy && widthAttribute > 0)
                {
                    return widthAttribute;
                }

                continue;
            }

            // The length is the text after the last space and the condition is everything before
            // it. "(max-width: 600px) 100vw" splits into "(max-width: 600px)" and "100vw".
            var lastSpace = text.LastIndexOf(' ');
            var condition = lastSpace < 0 ? string.Empty : text[..lastSpace];
            var lengthText = lastSpace < 0 ? text : text[(lastSpace + 1)..];
            // An entry whose length cannot be read, such as calc(...), is skipped, and so is one
            // whose condition is undecidable or false.
            if (!TryLength(lengthText, viewportWidth, out var length))
            {
                continue;
            }

            if (condition.Length == 0 || (TryMatchMedia(condition, viewportWidth, out var matches) && matches))
            {
                return length;
            }
        }

        // When no entry applies the slot is the viewport. Example: "(max-width: 600px) 100vw,
        // 50vw" at width 1000 fails the first entry and returns 500 from the second.
        return viewportWidth;
    }

    private static bool TryLength(ReadOnlySpan<char> text, int viewportWidth, out double pixels)
    {
        pixels = 0;
        text = text.Trim();
        var units = text.Length;
        // Trailing letters form the unit: "40em" splits into "40" and "em".
        while (units > 0 && char.IsLetter(text[units - 1]))
        {
            units--;
        }

        // An empty or signed number fails, so "px" and "-5px" are both rejected.
        if (!double.TryParse(text[..units], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        switch (text[units..].ToString().ToLowerInvariant())
        {
            case "px":
                pixels = value;
                return true;
            case "em":
            case "rem":
                // "40em" gives 40 × 16 = 640 px.
                pixels = value * PixelsPerEm;
                return true;
            case "vw":
                // "50vw" at a 1000 px viewport gives 500 px.
                pixels = value * viewportWidth / 100d;
                return true;
            // A number without a unit is accepted only when it is 0.
            case "" when value == 0:
                return true;
            default:
                return false;
        }
    }
}
