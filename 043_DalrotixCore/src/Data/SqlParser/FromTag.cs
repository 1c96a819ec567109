/*
 * Parser tag for the FROM keyword, paired with its match attribute.
 */
namespace Dalrotix.Core.Data.SqlParser;

[TagType("FROM")]
[MatchFromTag]
public class FromTag : SimpleOneWordTag
{
	public const string cTagName = "FROM";

	protected override string Name => cTagName;
}
