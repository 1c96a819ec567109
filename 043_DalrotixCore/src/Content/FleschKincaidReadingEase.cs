/*
 * Reading-ease bands with fixed values from 0 to 7, ordered from hardest to easiest, so a higher
 * value means easier text.
 */
namespace Dalrotix.Core.Content
{
    /// <summary>
    /// score table reference: https://en.wikipedia.org/wiki/Flesch%E2%80%93Kincaid_readability_tests#Flesch_Reading_Ease
    /// </summary>
    public enum FleschKincaidReadingEase
    {
        /// <summary>
        /// Zero is the enum default, so an unset field reads as Unknown.
        /// </summary>
        Unknown = 0,
        VeryDifficult = 1,
        Difficult = 2,
        FairlyDifficult = 3,
        Standard = 4,
        FairlyEasy = 5,
        Easy = 6,
        VeryEasy = 7
    }
}
