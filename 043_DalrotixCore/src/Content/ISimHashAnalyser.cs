/*
 * Compares texts by SimHash, using a 32-bit int hash and a float likeness score.
 */
namespace Dalrotix.Core.Content
{
    internal interface ISimHashAnalyser
    {
        float GetLikenessValue(string needle, string haystack);
        int CalculateSimHash(string input);
    }
}
