/*
 * Parser tag for the SELECT keyword, paired with its match attribute.
 */
namespace Dalrotix.Core.Data.SqlParser;

[TagType("SELECT")]
[MatchSelectTag]
public class SelectTag : SimpleOneWordTag
{
	public const string cTagName = "SELECT";

	protected override string Name => cTagName;
}
