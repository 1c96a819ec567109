/*
 * Groups hints into failing and passing lists, both starting empty rather than null.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Hints.Models.Responses;

public class PerformanceHintsResponse
{
    public List<Hint> Fails { get; set; } = new List<Hint>();

    public List<Hint> Passes { get; set; } = new List<Hint>();
}
