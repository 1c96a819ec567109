/*
 * Contract for splitting an input string into a sequence of string tokens.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Content;

public interface ITokeniser
{

    IEnumerable<string> Tokenise(string input);

}
