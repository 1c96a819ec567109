/*
 * Matches the two-word START WITH tag, taking its name and words from StartWith's public
 * constants.
 */
using System;
using System.Linq;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchStartWithTagAttribute : MatchSimpleTwoWordTagAttribute
{
    protected override string Name => StartWith.cTagName;
    protected override string FirstWord => StartWith.cTagFirstPart;
    protected override string SecondWord => StartWith.cTagSecondPart;
}
