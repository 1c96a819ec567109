/*
 * A single flag saying whether image alt text should be analysed.
 */
namespace Dalrotix.Analysers.Html;

public interface IImageElementOptions
{
	bool AnalyseAltText { get; }
}
