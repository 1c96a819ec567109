/*
 * Contract for a configured parser that turns options into parse results.
 */
namespace Dalrotix.Core.Uris
{
    public interface IUriParser
    {
        UriParserConfiguration Configuration { get; }

        UriParserResults Parse(UriParserOptions uriParserOptions);
    }
}
