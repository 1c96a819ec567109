/*
 * Lists the kinds of stylesheet parser error: end of file, line break, character, comment.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    public enum ParserError
    {
        EndOfFile,
        UnexpectedLineBreak,
        InvalidCharacter,
        UnexpectedCommentToken
    }
}
