/*
 * Runs one parse of a robots.txt body: both overloads build a RobotsTxtParser over the body and
 * handler, which then calls the handler back.
 */
namespace Dalrotix.Robotstxt;

public static class RobotsTxt
{
	public static void Parse(ReadOnlySpan<byte> robotsBody, IRobotsParseHandler handler)
	{
		Parse<IRobotsParseHandler>(robotsBody, handler);
	}

	public static void Parse<THandler>(ReadOnlySpan<byte> robotsBody, THandler handler)
		where THandler : IRobotsParseHandler
	{
		var parser = new RobotsTxtParser<THandler>(robotsBody, handler);
		parser.Parse();
	}
}
