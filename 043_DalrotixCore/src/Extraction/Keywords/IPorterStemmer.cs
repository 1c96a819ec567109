/*
 * Contract with stemTerm, mapping one string argument to a returned string.
 */
namespace Dalrotix.Core.Extraction.Keywords;

public interface IPorterStemmer
{
    string stemTerm (string s);

}
