/*
 * Configuration type required by the HeadAnalyser constructor; it declares no members.
 */
namespace Dalrotix.Analysers.Html;

public sealed class HeadAnalyserOptions
{
}
