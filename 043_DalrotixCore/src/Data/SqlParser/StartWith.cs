/*
 * Tag for the two-word START WITH clause. Its constants are public so MatchStartWithTagAttribute
 * reuses the same name and words, and the TagType argument equals cTagName.
 */
using Serilog;

using Dalrotix.Core.Data.SqlParser;

namespace Dalrotix.Core.Data.SqlParser;

[TagType("START_WITH")]
[MatchStartWithTag]
public class StartWith : SimpleTwoWordTag
{
    public const string cTagName = "START_WITH";
    public const string cTagFirstPart = "START";
    public const string cTagSecondPart = "WITH";

    protected override string Name => cTagName;
    protected override string FirstWord => cTagFirstPart;
    protected override string SecondWord => cTagSecondPart;
}
