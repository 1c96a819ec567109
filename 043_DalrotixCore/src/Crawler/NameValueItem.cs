/*
 * Pairs a name with an integer value.
 */
namespace Dalrotix.Core.Crawler
{
    class NameValueItem
    {
        public string Name { get; set; }
        public int IntValue { get; set; }
    }
}
