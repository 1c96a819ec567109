/*
 * Models hint results grouped by section, with a list of SectionHint entries and overall pass and
 * trigger counts. Each SectionHint starts with Score -1 and an empty ClassName. Because both have
 * private setters, AddScore is the only way to give a section a score and a color class.
 */
using System.Collections.Generic;
using Dalrotix.Core.Hints;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public sealed class SectionHintsResponse
{
    public List<SectionHint> SectionHints { get; set; }

    public int Passes { get; set; }
    public int Triggered { get; set; }

    public SectionHintsResponse()
    {
        SectionHints = new List<SectionHint>();
    }
}

public sealed class SectionHint
{
    public bool ShowIndexable { get; set; }

    public string Name { get; set; }

    public string Url { get; set; }

    public string ClassName { get; private set; }

    public int Score { get; private set; }

    public List<Hint> Hints { get; set; }

    public int Triggered { get; set; }

    public int Passes { get; set; }

    public SectionHint()
    {
        Hints = new List<Hint>();
        Score = -1;
        ClassName = string.Empty;
    }

    /// <summary>
    /// Copies the score and picks a color class: 44 or below is red, 75 or above is green, and
    /// anything in between is orange. For example, 60 fails both tests and gives orange, and 44
    /// gives red. A null argument changes nothing, so Score stays -1 and ClassName stays empty.
    /// </summary>
    public void AddScore(HintScoreResults scoreResults)
    {
        if (scoreResults == null)
        {
            return;
        }

        Score = scoreResults.Score;

        if (Score <= 44)
        {
            ClassName = "red";
            return;
        }
        
        if (Score >= 75)
        {
            ClassName = "green";
            return;
        }

        ClassName = "orange";
    }
}
