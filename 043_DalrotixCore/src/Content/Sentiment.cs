/*
 * Five sentiment grades, from VeryNegative at 0 to VeryPositive at 4.
 */
namespace Dalrotix.Core.Content
{
    public enum Sentiment
    {
        VeryNegative,
        Negative,
        Neutral,
        Positive,
        VeryPositive
    }
}
