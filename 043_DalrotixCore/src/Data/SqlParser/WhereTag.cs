/*
 * Tag for the one-word WHERE keyword; its TagType argument and cTagName both read "WHERE".
 */
using Dalrotix.Core.Data.SqlParser;

namespace Dalrotix.Core.Data.SqlParser;

[TagType("WHERE")]
[MatchWhereTag]
public class WhereTag : SimpleOneWordTag
{
    public const string cTagName = "WHERE";
    protected override string Name => cTagName;
}
