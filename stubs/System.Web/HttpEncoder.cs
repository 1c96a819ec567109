// Stands in for System.Web.Util.HttpEncoder of the .NET Framework's System.Web, which .NET does not
// serve (its HttpUtility keeps the encoder internal). Only the members HtmlUtilities calls: the
// encoder in force (Current) and the built-in one (Default). HttpUtility on .NET always encodes
// with its built-in rules, which are those of Default.
namespace System.Web.Util
{
    public class HttpEncoder
    {
        public static HttpEncoder Default { get; } = new HttpEncoder();

        public static HttpEncoder Current { get; set; } = Default;
    }
}
