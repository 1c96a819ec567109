/*
 * Declares the handler signature that receives one StylesheetParseError.
 */
namespace Dalrotix.Core.ExCSS
{
    internal delegate void ParseErrorEventHandler(StylesheetParseError e);
}
