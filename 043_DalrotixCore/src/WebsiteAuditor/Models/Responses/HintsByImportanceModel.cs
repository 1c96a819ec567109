/*
 * Holds a list of hints with pass and trigger counts; the list starts empty and callers fill in
 * the counts.
 */
using System.Collections.Generic;
using Dalrotix.Core.Hints;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses;

public class HintsByImportanceModel
{
    public List<Hint> Hints { get; set; }
    public int Passes { get; set; }
    public int Triggered { get; set; }

    public HintsByImportanceModel()
    {
        Hints = [];
    }
}
