/*
 * Separates parsed scripts (0) from parsed style sheets (1) in coverage data.
 */
namespace Dalrotix.Core.Frontend;

public enum CodeCoverageMemberKind
{
	ParsedScript = 0,
	ParsedStyleSheet = 1,
}
