/*
 * Chooses between two token value formats: Strict (0) and Flexible (1).
 */
namespace Dalrotix.Analysers.Robots.Tokenization;

public enum RobotsPageTokenValueFormat
{
	Strict,
	Flexible
}
