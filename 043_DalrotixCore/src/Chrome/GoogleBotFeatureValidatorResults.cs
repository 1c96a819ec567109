namespace Dalrotix.Core.Chrome
{
	/// <summary>
	/// What GoogleBotFeatureValidator.Validate returns: a fresh, empty results object.
	/// </summary>
	internal class GoogleBotFeatureValidatorResults
	{
	}
}
