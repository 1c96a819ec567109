/*
 * Counts and the mistake list that SpellingChecker fills for one document. Dispose clears and
 * drops the list, leaving the counters unchanged and SpellingErrors null.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Analysers.SpellChecker;

public class SpellingCheckerResult : IDisposable
{
    public int TotalSpellingErrors { get; set; }
    /// <summary>
    /// Distinct counts each word once, even when it appears in several page parts.
    /// </summary>
    public int DistinctSpellingErrors { get; set; }
    public int TitleSpellingErrors { get; set; }
    public int DescriptionSpellingErrors { get; set; }
    public int BodySpellingErrors { get; set; }
    public List<SpellingMistake>? SpellingErrors { get; set; }

    public void Dispose()
    {
        SpellingErrors?.Clear();
        SpellingErrors = null;
    }
}
